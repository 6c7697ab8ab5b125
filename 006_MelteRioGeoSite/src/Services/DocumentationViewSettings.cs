/*
 * Saves a view's documentation settings as JSON in Revit extensible storage and rebuilds a
 * GeoSiteRequest for that view from them. When no settings were saved, Read infers them from
 * generated elements already in the view, or from types found by name. Capture finds non-template
 * plan views with elements generated for changed property lines and reads a request for each. It
 * must run before ClearGenerated, because it finds views by those elements; ClearGenerated deletes
 * them and Regenerate runs DocumentationService.GenerateForViews once per request.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Text.Json;
using MelteRio.GeoSite.Models;
namespace MelteRio.GeoSite.Services;

internal static class DocumentationViewSettings
{
    /// <summary>
    /// Fixed schema identity: Schema.Lookup and view.GetEntity find stored settings only under this
    /// same GUID.
    /// </summary>
    static readonly Guid Id = new("5B9F52DF-5C1C-4438-B732-862411240519");

    /// <summary>
    /// Returns the schema registered in this session, or builds it once; Finish registers it, so
    /// later Lookup calls find it. It has one public string field that holds the serialized
    /// Settings.
    /// </summary>
    static Schema DataSchema
    {
        get
        {
            var existing = Schema.Lookup(Id);
            if (existing is not null) return existing;
            var b = new SchemaBuilder(Id);
            b.SetSchemaName("MelteRioGeoSiteDocumentationSettings");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField("Settings", typeof(string));
            return b.Finish();
        }
    }

    /// <summary>
    /// Serialized to JSON, so property names act as stored keys. The trailing defaults also fill
    /// the fields Read does not set when it infers settings.
    /// </summary>
    sealed record Settings(
        long Bearing,
        long Coordinates,
        long Area,
        long North,
        double Offset,
        bool PointNamesOnly = false,
        long PointTextType = 0,
        double CircleDiameter = 1.5,
        bool PointTextAutoScale = false,
        bool PointCircleAutoSize = false,
        bool IncludeBearingAnnotations = true);

    /// <summary>
    /// SetEntity replaces any earlier entity of this schema on the view, so only the last saved
    /// settings remain.
    /// </summary>
    internal static void Save(View view, GeoSiteRequest request)
    {
        var entity = new Entity(DataSchema);
        entity.Set(DataSchema.GetField("Settings"), JsonSerializer.Serialize(new Settings(
            request.BearingTypeId,
            request.CoordinateTypeId,
            request.AreaTypeId,
            request.NorthTypeId,
            request.AnnotationOffsetMillimeters,
            request.PointNamesOnly,
            request.PointTextTypeId,
            request.PointCircleDiameterMillimeters,
            IncludeBearingAnnotations: request.IncludeBearingAnnotations)));
        view.SetEntity(entity);
    }

    static GeoSiteRequest Read(Document doc, View view)
    {
        Settings? settings = null;
        // The schema is unregistered, or the entity is invalid, when nothing was saved; settings
        // then stays null and is inferred below.
        var schema = Schema.Lookup(Id);
        if (schema is not null)
        {
            var entity = view.GetEntity(schema);
            if (entity.IsValid())
                settings = JsonSerializer.Deserialize<Settings>(entity.Get<string>(schema.GetField("Settings")));
        }

        if (settings is null)
        {
            // Generated elements in this view, leaving out family instances that are not
            // routed-coordinate parts; those are read separately for the north type.
            var generated = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType()
                .Where(e => (DocumentationService.GeneratedBoundary(e) is not null) &&
                            (e is not FamilyInstance || RoutedCoordinateService.IsPart(e))).ToList();
            // Type id by family and type name; Single throws if there is no match or more than
            // one.
            var Cell = (string f, string n) => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>().Single(s => s.FamilyName == f && s.Name == n).Id.Value;
            var CoordinateType = generated.OfType<SpotDimension>().FirstOrDefault()?.GetTypeId().Value ??
                                new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                                    .Single(t => t.Name == "3DS_COORD").Id.Value;
            // A routed type name carries an id after the 17-character prefix. For example,
            // "3DS_COORD_ROUTED_12345" yields 12345; any other name keeps the type's own id.
            var GenericCoordinate =
                doc.GetElement(new ElementId(CoordinateType)).Name is var DimensionName &&
                DimensionName.StartsWith("3DS_COORD_ROUTED_", StringComparison.Ordinal) &&
                long.TryParse(DimensionName[17..], out var Generic)
                    ? Generic
                    : CoordinateType;
            var TextType = generated.OfType<IndependentTag>().FirstOrDefault()?.GetTypeId().Value ?? Cell("3DS_BEARING", "3DS_CUADRANTAL");
            var AreaType = generated.OfType<TextNote>().FirstOrDefault(t => !RoutedCoordinateService.IsPart(t) && t.Text.Contains("m² =", StringComparison.Ordinal))?.GetTypeId().Value ??
                           new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().Single(t => t.Name == "3DS_ARIAL_6.00 mm").Id.Value;
            // Uses a fresh collector because `generated` excludes the non-part family instances
            // that hold the north symbol.
            var NorthType = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().OfType<FamilyInstance>()
                                .FirstOrDefault(f => DocumentationService.GeneratedBoundary(f) is not null && !RoutedCoordinateService.IsPart(f))?.GetTypeId().Value ??
                            Cell(DocumentationAssets.NorthFamilyName, "3DS_NORTH_CENTRAL");
            // Offset 3 mm; PointNamesOnly stays false, so the auto-size block below is skipped for
            // inferred settings.
            settings = new Settings(
                TextType, GenericCoordinate,
                AreaType, NorthType, 3);
        }

        if (settings.PointNamesOnly && (settings.PointTextAutoScale || settings.PointCircleAutoSize))
        {
            var generated = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType()
                .Where(e => DocumentationService.GeneratedBoundary(e) is not null).ToList();
            // A point name is a non-part text note without "m²" whose type name starts with
            // "3DS_ARIAL_".
            bool Name(TextNote item) => !RoutedCoordinateService.IsPart(item) && !item.Text.Contains("m²") &&
                doc.GetElement(item.GetTypeId()).Name.StartsWith("3DS_ARIAL_", StringComparison.Ordinal);
            var Text = generated.OfType<TextNote>().FirstOrDefault(Name);
            var Circle = generated.OfType<CurveElement>().FirstOrDefault(c => c.LineStyle?.Name == DocumentationService.PointCircleLineStyle && c.GeometryCurve is Arc);
            settings = settings with
            {
                PointTextType = settings.PointTextAutoScale && Text is not null ? Text.GetTypeId().Value : settings.PointTextType,
                CircleDiameter = settings.PointCircleAutoSize && Circle?.GeometryCurve is Arc Arc ?
                    UnitUtils.ConvertFromInternalUnits(Arc.Radius * 2 / view.Scale, UnitTypeId.Millimeters) : settings.CircleDiameter
            };
        }
        return new GeoSiteRequest
        {
            DocumentationViewIds = new List<long> { view.Id.Value },
            BearingTypeId = settings.Bearing,
            CoordinateTypeId = settings.Coordinates,
            PointNamesOnly = settings.PointNamesOnly,
            IncludeBearingAnnotations = settings.IncludeBearingAnnotations,
            PointTextTypeId = settings.PointTextType,
            PointCircleDiameterMillimeters = settings.CircleDiameter,
            AreaTypeId = settings.Area,
            NorthTypeId = settings.North,
            AnnotationOffsetMillimeters = settings.Offset
        };
    }

    internal static List<GeoSiteRequest> Capture(Document doc, IEnumerable<PropertyLine> changed)
    {
        // Duplicate changed lines collapse in the set; GeneratedBoundary values are matched
        // against these UniqueIds.
        var ids = changed.Select(l => l.UniqueId).ToHashSet();
        return new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(v => !v.IsTemplate).ToList()
            .Where(v => new FilteredElementCollector(doc, v.Id)
            .WhereElementIsNotElementType().Any(e => DocumentationService.GeneratedBoundary(e) is { } b && ids.Contains(b)))
            .Select(v => Read(doc, v)).ToList();
    }

    internal static void ClearGenerated(Document doc, IEnumerable<GeoSiteRequest> requests)
    {
        // Distinct keeps a view shared by several requests from being cleared twice.
        foreach (var Id in requests.SelectMany(r => r.DocumentationViewIds).Distinct())
        {
            // Same filter as in Read, so non-part family instances stay in the view.
            var Ids = new FilteredElementCollector(doc, new ElementId(Id)).WhereElementIsNotElementType()
                .Where(e => DocumentationService.GeneratedBoundary(e) is not null &&
                            (e is not FamilyInstance || RoutedCoordinateService.IsPart(e))).Select(e => e.Id).ToList();
            // Delete is called only when there is something to remove.
            if (Ids.Count > 0) doc.Delete(Ids);
        }
    }

    internal static void Regenerate(Document doc, IEnumerable<GeoSiteRequest> requests)
    {
        foreach (var Request in requests)
            DocumentationService.GenerateForViews(doc, Request);
    }
}
