/*
 * Documents property boundaries in each selected plan view. For each plan, it takes the visible
 * property lines that are also boundary lines of the active project location, reads their
 * segments, and works inside one transaction per view. When a bearing tag symbol resolves, each
 * straight segment gets a bearing label and each arc an arc label; existing matching tags and
 * segments shared between lines are counted as reused instead. An area note is then placed or
 * refreshed for every line, and per-view counts are collected into the returned ViewReport list.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

public static partial class DocumentationService
{
    /// <summary>
    /// Pairs a plan view's id and name with the counts gathered while documenting it.
    /// </summary>
    public sealed record ViewReport(long ViewId, string ViewName, Report Result);
    /// <summary>
    /// Used only to compare endpoints; the two references are passed as null when checking for
    /// already-annotated segments.
    /// </summary>
    private sealed record NativeEdge(XYZ A, XYZ Z, Reference Start, Reference End);

    /// <summary>
    /// Processes the plan ids in order and changes the model directly. Each view commits on its
    /// own, so an exception in a later view leaves earlier views committed while no report list is
    /// returned.
    /// </summary>
    public static List<ViewReport> Generate(UIApplication application,
        GeoSiteRequest request, IReadOnlyCollection<long> planIds)
    {
        if (planIds.Count == 0)
            throw new InvalidOperationException("Seleccione al menos un plano o vista en planta.");

        UIDocument uidoc = application.ActiveUIDocument
            ?? throw new InvalidOperationException("No hay documento activo.");
        Document doc = uidoc.Document;
        List<ViewReport> reports = new();

        foreach (long viewId in planIds)
        {
            // Ids that do not resolve to a view are skipped silently, but an existing non-plan
            // view aborts the whole run.
            if (doc.GetElement(new ElementId(viewId)) is not View view) continue;
            if (view is not ViewPlan plan)
                throw new InvalidOperationException("Genere los segmentos individuales desde una vista de planta.");
            uidoc.RequestViewChange(plan);

            Report report = new();
            // UniqueIds of the project location's boundary lines, used to keep only property lines
            // that belong to that boundary set.
            List<string> planBoundaries = RevitCompatibility.NativeElementIds(
                    doc.ActiveProjectLocation.GetBoundaryLines(ViewType.ProjectPlan))
                .Select(id => doc.GetElement(id).UniqueId)
                .ToList();
            List<PropertyLine> lines = RevitCompatibility.NativeElementIds(
                    plan.GetVisibleModelCategoryElementIds())
                .Select(id => doc.GetElement(id))
                .OfType<PropertyLine>()
                .Where(l => planBoundaries.Contains(l.UniqueId))
                .ToList();
            // A positive BoundaryId narrows the work to that one line. If it is not among this
            // plan's visible boundary lines, the view is skipped and gets no report.
            if (request.BoundaryId > 0)
            {
                PropertyLine requested = doc.GetElement(new ElementId(request.BoundaryId))
                    as PropertyLine
                    ?? throw new InvalidOperationException("El lindero seleccionado ya no existe.");
                if (!lines.Any(l => l.Id.Value == requested.Id.Value)) continue;
                lines = new List<PropertyLine> { requested };
            }
            // Views with nothing to document produce no transaction and no ViewReport.
            if (lines.Count == 0) continue;

            Dictionary<long, List<Segment>> allSegments = lines.ToDictionary(
                l => l.Id.Value, l => ReadSegments(l, view));

            FamilySymbol north = ResolveSymbol(doc, request.NorthCategory,
                request.NorthFamily, request.NorthSymbol, "FlecheNorte");
            // May be null; then the bearing and arc labelling pass is skipped and only area notes
            // are handled.
            FamilySymbol bearing = ResolveOptionalSymbol(doc,
                request.BearingCategory, request.BearingFamily, request.BearingSymbol,
                "AcotLinealDeLinderos");

            using (Transaction trans = new(doc, $"Documentar linderos {plan.Name}"))
            {
                trans.Start();

                List<Segment> annotatedEdges = new();
                List<IndependentTag> existingTags = new FilteredElementCollector(doc, plan.Id)
                    .OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
                // Ensures one existing tag is matched to at most one segment, so two segments
                // cannot both claim the same tag.
                HashSet<long> handledTags = new();
                List<FamilyInstance> existingNorthSymbols = new FilteredElementCollector(
                        doc, plan.Id).OfClass(typeof(FamilyInstance))
                    .OfType<FamilyInstance>()
                    .Where(f => f.Symbol.Family.Id == north.Family.Id).ToList();

                LayoutContext layout = new(doc, plan, lines);
                List<TextNote> existingAreas = new FilteredElementCollector(doc, plan.Id)
                    .OfClass(typeof(TextNote)).Cast<TextNote>()
                    .Where(n => n.GetTypeId().Value == request.AreaTypeId).ToList();
                HashSet<long> usedAreas = new();

                long coordinateTypeId;
                // A caller-chosen coordinate type must exist and carry the exact expected name,
                // otherwise the view fails before anything is placed.
                if (request.CoordinateTypeId is long selectedCoordinateType)
                {
                    coordinateTypeId = selectedCoordinateType;
                    if (doc.GetElement(new ElementId(coordinateTypeId)) is not TextNoteType type
                        || type.Name != "3DS_ARC_2.50 mm")
                        throw new InvalidOperationException(
                            "El tipo seleccionado no es el tipo de coordenadas válido: 3DS_ARC_2.50 mm.");
                }
                else
                {
                    // Falls back to searching by name; 0 means no such type exists in the
                    // document.
                    coordinateTypeId = new FilteredElementCollector(doc)
                        .OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                        .FirstOrDefault(t => t.Name == "3DS_ARC_2.50 mm")?.Id.Value ?? 0;
                }
                List<SpotDimension> existingIdentifiers = coordinateTypeId == 0
                    ? new()
                    : new FilteredElementCollector(doc, plan.Id).OfClass(typeof(SpotDimension))
                        .Cast<SpotDimension>()
                        .Where(s => s.SpotDimensionType.StyleType == DimensionStyleType.SpotCoordinate)
                        .ToList();
                Func<SpotDimension, bool> sameIdentifier = s =>
                    coordinateTypeId != 0 && s.SpotDimensionType.Id.Value == coordinateTypeId;

                // Survey points from every documented line's traverse, pooled so a segment end can
                // be named from any line's points.
                List<SurveyPoint> sourcePoints = lines
                    .Select(l => doc.GetElement(new ElementId(l.Id.Value)))
                    .OfType<PropertyLine>()
                    .Where(l => planBoundaries.Contains(l.UniqueId))
                    .SelectMany(l => ProjectCatalogService.ReadTraverse(l).Points)
                    .ToList();

                string labelFor(XYZ anchor) => PointName(doc, sourcePoints, anchor);

                if (bearing is not null)
                    foreach (PropertyLine line in lines)
                        foreach (Segment segment in allSegments[line.Id.Value]
                            .OrderBy(s => s.Curve.Length))
                        {
                            // A segment whose ends match one already handled, for example an edge
                            // shared by two adjacent lines, is counted as reused rather than
                            // labelled twice.
                            if (annotatedEdges.Any(e => SameEnds(
                                new NativeEdge(e.A, e.Z, null, null), segment.A, segment.Z)))
                            {
                                report.Reused++;
                                continue;
                            }

                            // An untaken tag of the bearing type that already sits on this segment
                            // is kept and counted as reused instead of placing a new one.
                            IndependentTag matchingTag = existingTags.FirstOrDefault(t =>
                                !handledTags.Contains(t.Id.Value)
                                && t.GetTypeId() == bearing.Id
                                && IsTagOnSegment(t, segment, doc));
                            if (matchingTag is not null)
                            {
                                handledTags.Add(matchingTag.Id.Value);
                                report.Reused++;
                            }
                            else
                            {
                                if (segment.TagReference is null)
                                    throw new InvalidOperationException(
                                        $"Revit no devolvió una referencia etiquetable para un tramo del lindero {line.Id.Value}.");

                                // Arcs are labelled with the area text type instead of the bearing
                                // tag.
                                if (segment.Curve is Arc)
                                    layout.PlaceArcLabel(segment, line,
                                        new ElementId(request.AreaTypeId), report);
                                else
                                {
                                    // The label joins both end names with an arrow after dropping
                                    // each name's last three characters, so a six-character name
                                    // such as "ABC123" contributes "ABC".
                                    string from = labelFor(segment.A);
                                    string to = labelFor(segment.Z);
                                    layout.PlaceBearing(segment, bearing, line, report,
                                        from.Substring(0, from.Length - 3) + " → "
                                        + to.Substring(0, to.Length - 3));
                                }
                            }
                            // Recorded whether reused or newly placed, so later segments with the
                            // same ends are caught by the check above.
                            annotatedEdges.Add(segment);
                        }

                // Runs for every line even when no bearing symbol was resolved; usedAreas is
                // shared across lines so one existing note is not reused for two lines.
                foreach (PropertyLine line in lines)
                    PlaceOrRefreshArea(doc, layout, line, allSegments[line.Id.Value], existingAreas, usedAreas,
                        request.AreaTypeId, report);

                trans.Commit();
                // Added only after a successful commit, so every returned entry reflects saved
                // changes.
                reports.Add(new ViewReport(view.Id.Value, view.Name, report));
            }
        }
        return reports;
    }

    private sealed partial record Segment(XYZ A, XYZ Z, Reference? TagReference, Reference? StartReference,
        Curve Curve);
}
