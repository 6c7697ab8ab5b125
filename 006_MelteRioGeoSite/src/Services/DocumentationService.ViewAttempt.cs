/*
 * Runs one layout attempt that documents property-line traverses in a plan view, with
 * searchVariant choosing the placement strategy. It checks the request, syncs bearing labels and
 * deletes earlier generated annotations. It then warns about crowding, widens the paper margin
 * from a probed north symbol and builds a LayoutContext. That context places point names, area,
 * coordinates, bearing dimensions and north. Any failed check throws InvalidOperationException.
 * Before returning the report, it checks the coordinate prefixes and applies the view filter. The
 * other helpers simplify bearing leaders, sample curves, format area text and rotate a north
 * symbol toward true north.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using MelteRio.GeoSite.Localization;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

public static partial class DocumentationService
{
    /// <summary>
    /// Needs a modifiable document because it deletes and creates elements and opens a
    /// SubTransaction. Variant 1 places bearing dimensions early, 2 and above widen the margin and
    /// prefer outside placement, 2 and 3 reorder candidates, 4 to 7 use joint placement (routed
    /// from 6), and 5 and 6 place the area last.
    /// </summary>
    private static Report GenerateInViewAttempt(Document doc, GeoSiteRequest request, View view, int searchVariant)
    {
        // Only true in variant 1 outside point-names mode; it moves bearing dimensions before the
        // coordinates, and otherwise they are tried after them.
        bool honeycombDimensions = searchVariant == 1 && !request.PointNamesOnly;
        if (view is not ViewPlan || view.IsTemplate)
            throw new InvalidOperationException("Abre una vista de planta para documentar los derroteros.");
        // NaN and infinity fail the IsFinite test; the range excludes 0 but includes 100, so 0.5
        // passes and 0 or 100.1 throw.
        if (!double.IsFinite(request.AnnotationOffsetMillimeters) || request.AnnotationOffsetMillimeters is <= 0 or > 100)
            throw new InvalidOperationException("Revisa la separación (más de 0 y hasta 100 mm en papel).");
        ValidateTypes(doc, request);
        // In point-names mode the id stays 0, and it is only looked up further down inside
        // non-point-names branches.
        long coordinateTypeId = request.PointNamesOnly
            ? 0
            : CoordinateCaptionService.PrepareType(doc, request.CoordinateTypeId).Id.Value;
        // Duplicate ids collapse to one line; any id that does not resolve to a PropertyLine
        // aborts with that id in the message.
        List<PropertyLine> lines = request.ExistingLineIds.Distinct().Select(id => doc.GetElement(new ElementId(id)) as PropertyLine
            ?? throw new InvalidOperationException($"No existe el lindero {id}.")).ToList();
        // With no boundaries every requested line is kept; otherwise lines outside them throw
        // unless DocumentAllTraverses is set, in which case they are silently dropped.
        var boundaries = PolygonPlanService.Boundaries(view);
        if (boundaries != null)
        {
            if (!request.DocumentAllTraverses && lines.Any(line => !boundaries.Contains(line.UniqueId)))
                throw new InvalidOperationException(
                    "El polígono elegido no está incluido en esta planta 3DS. Selecciona uno de los polígonos de esta vista.");
            lines = lines.Where(line => request.DocumentAllTraverses || boundaries.Contains(line.UniqueId)).ToList();
        }
        if (lines.Count == 0) throw new InvalidOperationException("No se encontraron derroteros para documentar.");
        foreach (PropertyLine line in lines) BearingLabelService.Synchronize(doc, line);
        // Regenerates so that the segments read below reflect the synchronized labels.
        doc.Regenerate();
        // Gathers view-owned generated annotations plus tags whose tagged element is generated, so
        // a rerun starts from a cleared view.
        List<ElementId> old = new FilteredElementCollector(doc).OwnedByView(view.Id).WhereElementIsNotElementType().Where(e =>
                (e is IndependentTag tag && tag.GetTaggedLocalElementIds().Any(id => DocumentationAssets.Generated(doc.GetElement(id))))
                || DocumentationAssets.Generated(e))
            .Select(e => e.Id).ToList();
        if (old.Count > 0) doc.Delete(old);
        doc.Regenerate();
        Report report = new() { Traverses = lines.Count };
        // Segments are keyed by line id value and reused by every later placement step.
        var allSegments = lines.ToDictionary(l => l.Id.Value, line => ReadSegments(line, view));
        if (!request.PointNamesOnly)
        {
            // Falls back to 2.5 mm when the type has no text-size parameter.
            var size = doc.GetElement(new ElementId(coordinateTypeId))
                .get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble()
                ?? UnitUtils.ConvertToInternalUnits(2.5, UnitTypeId.Millimeters);
            var everySegment = allSegments.Values.SelectMany(s => s).ToList();
            // Both sides are in model units: at 1:500 with 2.5 mm text, a segment shorter than 6 ×
            // 2.5 × 500 = 7500 mm counts as small.
            int small = everySegment.Count(s => s.Length / view.Scale < 6 * size);
            // The threshold is a quarter of all segments but at least 3: 20 segments need 5 small
            // ones, 8 segments need 3.
            if (small >= Math.Max(3, everySegment.Count / 4))
                report.Warnings.Add(UiLanguage.Current.Choose(
                    $"A escala 1:{view.Scale}, {small} tramos quedan muy pequeños respecto al texto de coordenadas. Usa una escala con más detalle o una vista de detalle si la documentación queda congestionada. Se conserva el tipo elegido.",
                    $"At 1:{view.Scale}, {small} edges are small relative to coordinate text. Use a more detailed scale or a detail view if annotations are crowded. The selected type is preserved."));
        }
        // Locale safety: localized Revit content can use another
        // feet-and-inch grammar when creating an unsolicited duplicate.
        if (allSegments.Values.SelectMany(s => s).Any(s => s.Curve is Arc) &&
            new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                .FirstOrDefault(t => t.Name == "3DS_ARC_2.50 mm") == null)
        {
            // Duplicated from the area type only when an arc segment exists and the named type is
            // missing; the cast throws if AreaTypeId is not a TextNoteType.
            var arc = (TextNoteType)((TextNoteType)doc.GetElement(new ElementId(request.AreaTypeId))).Duplicate("3DS_ARC_2.50 mm");
            arc.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(UnitUtils.ConvertToInternalUnits(2.5, UnitTypeId.Millimeters));
        }
        FamilySymbol? bearing = request.IncludeBearingAnnotations
            ? GetType<FamilySymbol>(doc, request.BearingTypeId, "rumbo")
            : null;
        FamilySymbol? north = request.NorthTypeId > 0 ? GetType<FamilySymbol>(doc, request.NorthTypeId, "norte") : null;
        // Symbols must be active before instances are created; the regenerate below applies the
        // activation.
        if (bearing is { IsActive: false }) bearing.Activate();
        if (north is { IsActive: false }) north.Activate();
        doc.Regenerate();
        // Paper margin in millimetres; the probe below can only raise it.
        double requiredMarginMm = searchVariant >= 2 ? 120 : 30;
        if (north != null)
        {
            // The probe instance is created and rolled back only to measure the symbol's size in
            // this view.
            using var probeStep = new SubTransaction(doc);
            probeStep.Start();
            FamilyInstance probeNorth = doc.Create.NewFamilyInstance(view.Origin, north, view);
            doc.Regenerate();
            BoundingBoxXYZ box = probeNorth.get_BoundingBox(view);
            if (box != null)
            {
                // Uses the diagonal of the bounding box, so any rotation of the symbol fits within
                // it.
                double width = Math.Sqrt(Math.Pow(box.Max.X - box.Min.X, 2) + Math.Pow(box.Max.Y - box.Min.Y, 2));
                // Converts model size to paper size: a 10 m diagonal at 1:500 is 20 mm, plus 6
                // gives 26, so the 30 mm default stays.
                requiredMarginMm = Math.Max(requiredMarginMm,
                    UnitUtils.ConvertFromInternalUnits(width / view.Scale, UnitTypeId.Millimeters) + 6);
            }
            probeStep.RollBack();
        }
        // The margin is applied and regenerated before the LayoutContext is built, so the context
        // reads the view after the change.
        PolygonPlanService.EnsureDocumentationMargin(doc, view, requiredMarginMm);
        doc.Regenerate();
        LayoutContext layout = new(doc, view, allSegments.Values.SelectMany(s => s).ToList(),
            request.AnnotationOffsetMillimeters, searchVariant >= 2);
        GeoSiteLog.Write("DOCUMENTATION_PAPER_MARGIN",
            $"View={view.Id.Value}; escala=1:{view.Scale}; mínimo={requiredMarginMm:F2} mm; tipo norte={north?.Id.Value ?? 0}");
        // Looks for a generated north instance of the north family in this view to reuse instead
        // of placing a new one.
        FamilyInstance? reusableNorth = north == null
            ? null
            : new FilteredElementCollector(doc, view.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .FirstOrDefault(i => DocumentationAssets.Generated(i) && i.Symbol.FamilyName == DocumentationAssets.NorthFamilyName);
        if (reusableNorth != null && north != null)
        {
            // Its own footprint is removed first so that the clearance check does not collide with
            // itself.
            layout.RemoveOccupied(reusableNorth.Id.Value);
            if (reusableNorth.GetTypeId() != north.Id) reusableNorth.ChangeTypeId(north.Id);
            // A boundary-linked north with crowded surroundings is deleted, and the null makes the
            // code below place a fresh one.
            if (GeneratedBoundary(reusableNorth) != null && !layout.NorthIsClearNearby(reusableNorth))
            {
                doc.Delete(reusableNorth.Id);
                reusableNorth = null;
                doc.Regenerate();
            }
            else
            {
            layout.AddOccupied(reusableNorth);
            NorthSymbolTracking.Track(reusableNorth, lines[0]);
            // Empty exploratory/background candidates were never compared
            // with the parcel and may have an older boundary-aligned angle.
            if (GeneratedBoundary(reusableNorth) != null) OrientNorth(doc, reusableNorth);
            }
        }
        List<IndependentTag> existingTags = new FilteredElementCollector(doc, view.Id)
            .OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
        List<SpotDimension> existing = new FilteredElementCollector(doc, view.Id).OfClass(typeof(SpotDimension))
            .Cast<SpotDimension>().Where(s => s.SpotDimensionType.StyleType == DimensionStyleType.SpotCoordinate).ToList();
        var existingAreas = new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>()
            .Where(n => GeneratedArea(doc, n) && !layout.IsManual(n.Id.Value)).ToList();
        // Points from every traverse, used by PointName to name each vertex.
        var sourcePoints = lines.SelectMany(l => ProjectCatalogService.ReadTraverse(l).Points).ToList();
        var usedAreas = new HashSet<long>();
        var placed = new List<XYZ>();
        var handledTags = new HashSet<long>();
        var annotatedEdges = new List<Segment>();
        bool pointNamesPlaced = false;
        if (request.PointNamesOnly)
        {
            var pointCandidates = lines.SelectMany(line => allSegments[line.Id.Value],
                (line, segment) => (line, segment, name: PointName(sourcePoints, segment.A))).ToList();
            pointNamesPlaced = layout.PlacePointNames(pointCandidates,
                GetType<TextNoteType>(doc, request.PointTextTypeId, "texto de punto"), request, report,
                searchVariant, bearing, request.IncludeBearingAnnotations && existingTags.Count == 0);
        }
        // Variants 5 and 6 and point-names mode skip this call and place the area after the other
        // annotations instead.
        if (!request.PointNamesOnly && searchVariant is not 5 and not 6)
            TryPlaceArea(doc, lines, usedAreas, layout, allSegments, request, report, searchVariant);
        if (honeycombDimensions) TryPlaceHoneycombBearingDimensions(doc, view, lines, allSegments, request, report);
        // Candidates are ordered by the angle of their line's first segment, then by vertex name,
        // descending and ordinal.
        var candidates = lines.SelectMany(line => allSegments[line.Id.Value], (line, segment) => new { line, segment })
            .OrderBy(c => allSegments[c.line.Id.Value][0].Angle)
            .ThenByDescending(c => PointName(sourcePoints, c.segment.A), StringComparer.Ordinal).ToList();
        // LINQ ordering is stable, so the earlier order still breaks ties when variants 2 and 3
        // sort by line top edge and left edge.
        if (searchVariant == 2) candidates = candidates.OrderByDescending(c => c.line.get_BoundingBox(view)?.Max.Y ?? 0)
            .ThenBy(c => c.line.get_BoundingBox(view)?.Min.X ?? 0).ToList();
        if (searchVariant == 3) candidates = candidates.OrderBy(c => c.line.get_BoundingBox(view)?.Max.Y ?? 0)
            .ThenBy(c => c.line.get_BoundingBox(view)?.Min.X ?? 0).ToList();
        bool jointReportsPlaced = false;
        if (!request.PointNamesOnly && searchVariant is 4 or 5 or 6 or 7)
        {
            // Joint placement refuses to run when the view already holds any spot coordinate or
            // tag.
            if (existing.Count > 0 || existingTags.Count > 0)
                throw new InvalidOperationException("No hay espacio conjunto disponible con anotaciones manuales: se continúa con la colocación adaptativa.");
            var jointCandidates = candidates.Select(c =>
                (c.line, c.segment,
                    reportText: CoordinateCaptionService.CoordinateText(PointName(sourcePoints, c.segment.A), c.segment.A, request.CoordinateReportFormat))).ToList();
            // Routed placement is allowed only for variants 6 and 7; failure throws instead of
            // falling back to per-vertex placement.
            if (!layout.TryPlaceJoint(jointCandidates, coordinateTypeId, bearing, report,
                    allowRouted: searchVariant >= 6))
                throw new InvalidOperationException("No hay espacio en la primera distribución conjunta: se continúa buscando otras rutas.");
            jointReportsPlaced = true;
        }
        foreach (var candidate in candidates)
        {
            // Point-names mode and joint placement have already placed their annotations, so the
            // loop ends on its first pass.
            if (request.PointNamesOnly || jointReportsPlaced) break;
            PropertyLine line = candidate.line;
            var segment = candidate.segment;
            // Vertices shared by consecutive segments or lines get one annotation; the first
            // candidate in the sort order wins.
            if (placed.Any(p => p.IsAlmostEqualTo(segment.A))) continue;
            placed.Add(segment.A);
            if (request.PointNamesOnly)
            {
                string name = PointName(sourcePoints, segment.A);
                layout.PlacePointName(segment.A, name[..^3],
                    GetType<TextNoteType>(doc, request.PointTextTypeId, "texto de punto"),
                    line, report, request.PointCircleDiameterMillimeters);
                continue;
            }
            // A spot coordinate within 0.01 of this start vertex is kept and relabelled instead of
            // being duplicated.
            var existingDimension = existing.FirstOrDefault(s => Near(s.Origin, segment.A, 0.01));
            // Shared traverse nodes: reuse only the candidate's own start
            // node so that a different curve does not keep this annotation.
            if (existingDimension != null)
            {
                // The footprint is removed and added again around the prefix change and
                // regenerate, because new prefix text can change the extents.
                layout.RemoveOccupied(existingDimension.Id.Value);
                SetPointPrefix(existingDimension, PointName(sourcePoints, segment.A));
                doc.Regenerate();
                layout.AddOccupied(existingDimension);
                report.Reused++;
                continue;
            }
            // A spot coordinate needs a vertex reference, so its absence aborts the whole attempt.
            if (segment.StartReference == null)
                throw new InvalidOperationException($"Revit no devolvió referencia de vértice para coordenadas del lindero {line.Id.Value}.");
            string vertexName = PointName(sourcePoints, segment.A);
            layout.PlaceCoordinate(segment, coordinateTypeId, line, vertexName,
                report, allowRepair: true);
        }
        // The late pass runs only if bearing dimensions were not placed early and neither joint
        // nor point-name placement succeeded.
        if (!honeycombDimensions && !jointReportsPlaced && !pointNamesPlaced)
            TryPlaceHoneycombBearingDimensions(doc, view, lines, allSegments, request, report);
        if (request.PointNamesOnly || searchVariant is 5 or 6) TryPlaceArea(doc, lines, usedAreas, layout, allSegments, request, report, searchVariant);
        // A new north is placed only when none was reused; a reused one is counted instead.
        if (north != null && reusableNorth == null) layout.PlaceNorth(north, lines[0], report);
        else if (north != null) report.Reused++;
        layout.AppendCrowdingWarning(report);
        layout.TightenBearings(lines);
        layout.SimplifyBearingLeaders(lines);
        doc.Regenerate();
        // Each generated spot coordinate's prefix must equal the trimmed name of the point at its
        // origin; any mismatch aborts the attempt.
        foreach (SpotDimension dimension in new FilteredElementCollector(doc, view.Id).OfClass(typeof(SpotDimension))
            .Cast<SpotDimension>().Where(d => DocumentationAssets.GeneratedName(d.Name)))
            if (CoordinateCaptionService.Prefix(dimension) !=
                PointName(sourcePoints, dimension.Origin).Trim())
                throw new InvalidOperationException("La coordenada generada perdió el prefijo del punto. Se cancela la documentación para conservar el plano anterior.");
        PolygonViewFilterService.Apply(doc, view);
        doc.Regenerate();
        GeoSiteLog.Write("DOCUMENTATION_LAYOUT", JsonSerializer.Serialize(report));
        return report;
    }

    /// <summary>
    /// Works only inside an open transaction and returns the value from SimplifyBearingLeaders,
    /// using a layout with a 3 mm offset that does not prefer outside placement.
    /// </summary>
    public static int SimplifyExistingBearingLeaders(
        Document doc, View view, List<PropertyLine> lines)
    {
        if (!doc.IsModifiable)
            throw new InvalidOperationException("La simplificación requiere una operación activa.");
        var segments = lines.SelectMany(l => ReadSegments(l, view)).ToList();
        var layout = new LayoutContext(doc, view, segments, 3, preferOutside: false);
        return layout.SimplifyBearingLeaders(lines);
    }

    private static IEnumerable<XYZ> Samples(Curve curve)
    {
        // A straight curve yields its two endpoints; an arc is cut into steps of about 0.01 rad,
        // at least 2, so length 5 at radius 10 gives 50 steps and 51 points.
        int steps = curve is Arc arc ? Math.Max(2, (int)Math.Ceiling(curve.Length / arc.Radius / 0.01)) : 1;
        for (int i = 0; i <= steps; i++) yield return curve.Evaluate(i / (double)steps, true);
    }

    /// <summary>
    /// Prefixes the unit-formatted area with the label in the current UI language.
    /// </summary>
    public static string FormatArea(double squareMeters) =>
        UiLanguage.Current.Choose("ÁREA: ", "AREA: ") + AreaUnits.FormatArea(squareMeters);

    /// <summary>
    /// Builds the 2×2 map from model X/Y to east/north, subtracting the origin's position so only
    /// direction remains. Inverting it gives the model direction of true north, and the symbol is
    /// then rotated about a vertical axis through its location point.
    /// </summary>
    internal static void OrientNorth(Document doc, FamilyInstance symbol)
    {
        var origin = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        var x = doc.ActiveProjectLocation.GetProjectPosition(XYZ.BasisX);
        var y = doc.ActiveProjectLocation.GetProjectPosition(XYZ.BasisY);
        double a = x.EastWest - origin.EastWest, b = y.EastWest - origin.EastWest;
        double c = x.NorthSouth - origin.NorthSouth, d = y.NorthSouth - origin.NorthSouth;
        double determinant = a * d - b * c;
        // A singular map cannot be inverted, so the north direction is undefined.
        if (Math.Abs(determinant) < 1e-9)
            throw new InvalidOperationException("No se pudo determinar la dirección del norte real.");
        // With the map [[a,b],[c,d]], the inverse applied to north (0,1) gives (-b, a)/det; an
        // unrotated project (a=d=1, b=c=0) gives (0,1).
        var trueNorth = new XYZ(-b / determinant, a / determinant, 0).Normalize();
        var current = symbol.GetTransform().OfVector(DocumentationAssets.NorthLocalDirection(symbol));
        // Atan2 of the cross and dot products gives the signed angle from the symbol's current
        // north to true north.
        double angle = Math.Atan2(current.X * trueNorth.Y - current.Y * trueNorth.X,
            current.X * trueNorth.X + current.Y * trueNorth.Y);
        if (Math.Abs(angle) > 1e-8)
            ElementTransformUtils.RotateElement(doc, symbol.Id,
                Line.CreateUnbound(((LocationPoint)symbol.Location).Point, XYZ.BasisZ), angle);
    }
}
