/*
 * Builds the catalog of the active Revit project that the GeoSite tools display, and stores and
 * recovers the surveyed vertex list of each property line. SaveSource writes the points as JSON
 * into an extensible-storage entity on the line and then hands them to
 * NativeVertexIdentityService.Capture. ReadTraverse reads the line's current boundary in project
 * coordinates and tries to restore the saved numbering and arcs onto it. It first uses the JSON
 * source and then, when present, the identities read back from NativeVertexIdentityService. Read
 * gathers views, levels, styles and types, plus one traverse per property line, and logs the whole
 * catalog.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitCategory = Autodesk.Revit.DB.Category;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

public static class ProjectCatalogService
{
    private static readonly Guid DataGuid = new("D7ED7570-1E1D-4C81-9ED4-AFBE7045F157");
    /// <summary>
    /// Reuses the schema already registered under DataGuid, or builds and registers it on first
    /// use, so every caller gets the same single-field schema.
    /// </summary>
    private static Schema DataSchema => Schema.Lookup(DataGuid) ?? CreateSchema();

    private static Schema CreateSchema()
    {
        var builder = new SchemaBuilder(DataGuid);
        builder.SetSchemaName("MelteRioGeoSiteSource");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField("PointsJson", typeof(string));
        return builder.Finish();
    }

    public static void SaveSource(PropertyLine line, IReadOnlyList<SurveyPoint> points)
    {
        var schema = DataSchema;
        var entity = new Entity(schema);
        entity.Set(schema.GetField("PointsJson"), JsonSerializer.Serialize(points));
        line.SetEntity(entity);
        // The model is regenerated before Capture is called, so vertex identities are captured
        // after the entity write has been applied.
        line.Document.Regenerate();
        NativeVertexIdentityService.Capture(line, points);
    }

    public static bool HasSource(PropertyLine line)
    {
        // Schema.Lookup is used instead of DataSchema so that a simple check never registers the
        // schema; if it was never created, no line can have a source and the result is false.
        var schema = Schema.Lookup(DataGuid);
        return schema is not null && line.GetEntity(schema).IsValid();
    }

    public static ExistingTraverse ReadTraverse(PropertyLine line)
    {
        var doc = line.Document;
        // Single throws unless the boundary is exactly one loop, and Read turns that into a
        // "revisar frontera" entry. Each curve contributes only its start point, giving one vertex
        // per edge, numbered 1..n in native boundary order.
        var points = RevitCompatibility.GetBoundary(line).Single().Select(c => c.GetEndPoint(0))
            .Select((p, i) =>
            {
                // Converts the internal point to the active project location's east/north
                // position, so the coordinates are compared with saved points in the same survey
                // frame.
                var position = doc.ActiveProjectLocation.GetProjectPosition(p);
                return new SurveyPoint
                {
                    Number = i + 1,
                    EastingMeters = M(position.EastWest),
                    NorthingMeters = M(position.NorthSouth)
                };
            }).ToList();
        var evidence = "Numeración según el orden de frontera nativa; confirma P1.";
        var restored = false;
        var restoredOriginal = new List<SurveyPoint>();
        var persisted = NativeVertexIdentityService.Read(line);
        var schema = Schema.Lookup(DataGuid);
        if (schema is not null)
        {
            var entity = line.GetEntity(schema);
            if (entity.IsValid())
            {
                var original = JsonSerializer.Deserialize<List<SurveyPoint>>(entity.Get<string>(schema.GetField("PointsJson"))) ?? [];
                restoredOriginal = original;
                // A 0.0001 m (0.1 mm) tolerance is used. The exact case needs equal counts, and
                // each saved point must match exactly one current vertex, so two current vertices
                // closer than 0.1 mm to one saved point disqualify it.
                var samePlacement = original.Count == points.Count && original.All(p => points.Count(v => Distance(p, v) < 0.0001) == 1);
                if (samePlacement)
                {
                    // The result follows the saved order but keeps the current vertex objects, so
                    // coordinates stay live while label, number, sequence and a cloned outgoing
                    // arc come from the source.
                    points = original.Select(p =>
                    {
                        var actual = points.Single(v => Distance(p, v) < 0.0001);
                        actual.Label = p.Label;
                        actual.Number = p.Number;
                        actual.Sequence = p.Sequence;
                        actual.OutgoingArc = p.OutgoingArc?.Clone();
                        return actual;
                    }).ToList();
                    evidence = "Numeración de la fuente GeoSite, contrastada con la frontera actual.";
                    restored = true;
                }
                else if (original.Count == points.Count && points.Count >= 3)
                {
                    var count = points.Count;
                    // Builds all 2n cyclic orders, n rotations walked forward and backward, and
                    // counts the saved points that line up with each one. Adding count*count keeps
                    // the modulo operand non-negative. For example, with n=4, start=0, step=-1 and
                    // i=3, the sum is 0-3+16=13 and 13%4=1.
                    var plausible = Enumerable.Range(0, count)
                        .SelectMany(start => new[] {1, -1}.Select(step => new
                        {
                            Indices = Enumerable.Range(0, count).Select(i => (start + step * i + count * count) % count).ToArray()
                        }))
                        .Select(order => new
                        {
                            order.Indices,
                            Matches = Enumerable.Range(0, count).Count(i => Distance(original[i], points[order.Indices[i]]) < 0.0001)
                        })
                        .ToList();
                    var best = plausible.Max(order => order.Matches);
                    // A single displaced vertex must not destroy the identity already established by the save.
                    var winners = plausible.Where(order => order.Matches == best).ToList();
                    // Accepted only when at most one vertex disagrees and no other order ties.
                    // With n=4 and one moved vertex, best is 3. If two orders both score 3, the
                    // numbering stays native.
                    if (best >= count - 1 && winners.Count == 1)
                    {
                        // current captures the list before reassignment, so the lambda indexes the
                        // boundary vertices rather than the list being built.
                        var current = points;
                        points = original.Select((p, i) =>
                        {
                            var actual = current[winners[0].Indices[i]];
                            actual.Label = p.Label;
                            actual.Number = p.Number;
                            actual.Sequence = p.Sequence;
                            actual.OutgoingArc = p.OutgoingArc?.Clone();
                            return actual;
                        }).ToList();
                        evidence = "Numeración de la fuente conservada tras corregir un vértice; coordenadas leídas de la frontera actual.";
                        restored = true;
                    }
                }
            }
        }
        // Identities returned by NativeVertexIdentityService.Read take precedence over any
        // JSON-based restoration above, but restoredOriginal is still passed on for measurements.
        if (persisted is not null)
        {
            points = persisted;
            evidence = "Identidades de vértices conservadas en el modelo; coordenadas y curvas leídas de la frontera actual.";
            restored = true;
        }
        // restoredOriginal is empty when the line has no valid source entity.
        SurveySourceMeasurements.Restore(points, restoredOriginal);
        // Capture is skipped when the document is not modifiable, for example outside a
        // transaction, so a read-only call leaves the model unchanged.
        if (restored && doc.IsModifiable) NativeVertexIdentityService.Capture(line, points);
        return new()
        {
            ElementId = line.Id.Value,
            UniqueId = line.UniqueId,
            Label = $"Lindero {line.Id.Value} · {UnitUtils.ConvertFromInternalUnits(RevitCompatibility.NativeArea(line), UnitTypeId.SquareMeters):N3} m² · {points.Count} puntos",
            AreaSquareMeters = UnitUtils.ConvertFromInternalUnits(RevitCompatibility.NativeArea(line), UnitTypeId.SquareMeters),
            Points = points,
            NumberingEvidence = evidence,
            IsReally3DSPropertyLine = restored
        };
    }

    public static ProjectCatalog Read(UIApplication app)
    {
        var doc = app.ActiveUIDocument.Document;
        var catalog = new ProjectCatalog { DocumentTitle = doc.Title };
        catalog.ActiveViewId = doc.ActiveView.Id.Value;
        catalog.DocumentationViews = DocumentationService.ReadViews(doc);
        catalog.ConstructionViews = ConstructionTableService.ReadViews(doc);
        catalog.PlanLevels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).Select(l => new CatalogOption { Id = l.Id.Value, Label = l.Name }).ToList();
        catalog.PolygonPlans = PolygonPlanService.ReadViews(doc);
        var planBoundaries = PolygonPlanService.Boundaries(doc.ActiveView);
        // Boundaries returns null when the active view has none, and PlanBoundaryIds is then left
        // as the catalog's default. Otherwise property lines are matched by UniqueId.
        if (planBoundaries is not null)
            catalog.PlanBoundaryIds = new FilteredElementCollector(doc).OfClass(typeof(PropertyLine))
                .Where(l => planBoundaries.Contains(l.UniqueId)).Select(l => l.Id.Value).ToList();
        var style = doc.Settings.Categories[BuiltInCategory.OST_Lines].SubCategories.Cast<RevitCategory>()
            .FirstOrDefault(c => c.Name == PropertyLineStyleService.StyleName);
        if (style is not null)
        {
            catalog.LineStyle = new()
            {
                ColorHex = $"#{style.LineColor.Red:X2}{style.LineColor.Green:X2}{style.LineColor.Blue:X2}",
                Weight = style.GetLineWeight(GraphicsStyleType.Projection) ?? 6,
                PatternId = style.GetLinePatternId(GraphicsStyleType.Projection)!.Value
            };
        }
        foreach (var line in new FilteredElementCollector(doc).OfClass(typeof(PropertyLine)).Cast<PropertyLine>())
        {
            // One unreadable boundary does not abort the catalog. It is listed with the exception
            // message and logged, so it still appears in the list.
            try { catalog.Traverses.Add(ReadTraverse(line)); }
            catch (Exception ex)
            {
                catalog.Traverses.Add(new()
                {
                    ElementId = line.Id.Value,
                    UniqueId = line.UniqueId,
                    Label = $"Lindero {line.Id.Value} · revisar frontera",
                    NumberingEvidence = "Esta frontera no se pudo interpretar como lista única de vértices: " + ex.Message
                });
                GeoSiteLog.Write("CATALOG_BOUNDARY_WARNING", $"Lindero {line.Id.Value}: lectura incompleta.", ex);
            }
        }

        // Collects the type id of every non-type element in the active view, so IsUsed reflects
        // use in that view only, not in the whole project.
        var usedTypes = new FilteredElementCollector(doc, doc.ActiveView.Id).WhereElementIsNotElementType().Select(e => e.GetTypeId().Value).ToHashSet();
        CatalogOption Option(Element e, string label) => new()
        {
            Id = e.Id.Value,
            Label = label,
            IsUsed = usedTypes.Contains(e.Id.Value)
        };
        foreach (FamilySymbol symbol in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)))
        {
            string label = symbol.FamilyName + " · " + symbol.Name;
            // Family symbols are split by category id, and North types skip families with the
            // routed-symbol prefix.
            if (symbol.Category?.Id.Value == -2001269L)
                catalog.BearingTypes.Add(Option(symbol, label));
            if (symbol.Category?.Id.Value == -2000150L && !symbol.FamilyName.StartsWith("3DS_COORD_ROUTED_SYMBOL", StringComparison.Ordinal))
                catalog.NorthTypes.Add(Option(symbol, label));
        }
        // Only spot-coordinate dimension types are offered, and those whose names carry the listed
        // prefixes are excluded.
        foreach (DimensionType type in new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>())
            if (type.StyleType == DimensionStyleType.SpotCoordinate
                && !type.Name.StartsWith("3DS_COORD_ROUTED_", StringComparison.Ordinal)
                && !type.Name.StartsWith("3DS_COORD_TRES_FILAS_", StringComparison.Ordinal)
                && !type.Name.StartsWith("3DS_COORD_COMPACTO_", StringComparison.Ordinal))
                catalog.CoordinateTypes.Add(Option(type, type.Name));
        foreach (TextNoteType type in new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                     .Where(t => !t.Name.StartsWith("3DS_COORD_DIRECTRIZ_", StringComparison.Ordinal)
                                 && !t.Name.StartsWith("3DS_COORD_PUNTO_", StringComparison.Ordinal)))
            catalog.AreaTypes.Add(Option(type, type.Name));

        // The solid pattern is added explicitly and first, without IsUsed, because it is listed
        // apart from the collected LinePatternElement entries.
        catalog.LinePatterns.Add(new()
        {
            Id = LinePatternElement.GetSolidPatternId().Value,
            Label = "Sólido"
        });
        foreach (var pattern in new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>())
            catalog.LinePatterns.Add(Option(pattern, pattern.Name));

        foreach (Document other in app.Application.Documents)
            if (!other.IsFamilyDocument && other.IsValidObject) catalog.OpenProjects.Add(other.PathName.Length > 0 ? other.PathName : other.Title);
        GeoSiteLog.Write("PROJECT_CATALOG", System.Text.Json.JsonSerializer.Serialize(catalog));
        return catalog;
    }

    /// <summary>
    /// Revit internal lengths are in feet; this converts them to meters.
    /// </summary>
    private static double M(double value) => UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);
    /// <summary>
    /// Planar Euclidean distance in meters that ignores elevation, used with the 0.0001 m matching
    /// tolerance.
    /// </summary>
    private static double Distance(SurveyPoint a, SurveyPoint b) => Math.Sqrt(Math.Pow(a.EastingMeters - b.EastingMeters, 2) + Math.Pow(a.NorthingMeters - b.NorthingMeters, 2));
}
