using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Routed coordinates: a spot coordinate of a leaderless twin type ("3DS_COORD_ROUTED_{type}") whose text sits
/// at the end of a drawn route of detail lines, with the type's symbol placed there as a separate glyph.
/// The route and the glyph are parts of the coordinate and are found again through it.
/// </summary>
public static class RoutedCoordinateService
{
    const string RoutedPrefix = "3DS_COORD_ROUTED_";
    const string SymbolFamily = "3DS_COORD_ROUTED_SYMBOL";
    const BuiltInParameter SymbolParameter = (BuiltInParameter)(-1006436);
    static readonly Guid Id = new("3C2E7A51-0B4D-4E7F-9A61-5D0E2B8C0519");
    static readonly Dictionary<(int Document, long Symbol), string> Prepared = new();
    sealed record Data(string Role, string Owner, List<double[]>? Path = null, string? Glyph = null);

    static Schema DataSchema
    {
        get
        {
            if (Schema.Lookup(Id) is { } existing) return existing;
            var builder = new SchemaBuilder(Id);
            builder.SetSchemaName("MelteRioGeoSiteRoutedCoordinate");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Data", typeof(string));
            return builder.Finish();
        }
    }

    static Data? Read(Element element)
    {
        if (Schema.Lookup(Id) is not { } schema) return null;
        var entity = element.GetEntity(schema);
        return entity.IsValid() ? JsonSerializer.Deserialize<Data>(entity.Get<string>(schema.GetField("Data"))) : null;
    }

    static void Write(Element element, Data data)
    {
        var entity = new Entity(DataSchema);
        entity.Set(DataSchema.GetField("Data"), JsonSerializer.Serialize(data));
        element.SetEntity(entity);
    }

    /// <summary>A route line or glyph that belongs to a routed coordinate.</summary>
    public static bool IsPart(Element element) => Read(element)?.Role == "part";

    public static List<XYZ>? Path(SpotDimension spot) =>
        Read(spot) is { Role: "coordinate", Path: { } path } ? path.Select(p => new XYZ(p[0], p[1], p[2])).ToList() : null;

    public static FamilyInstance? Glyph(SpotDimension spot) =>
        Read(spot) is { Role: "coordinate", Glyph: { } glyph } ? spot.Document.GetElement(glyph) as FamilyInstance : null;

    /// <summary>The leaderless twin of a coordinate type, made on first use.</summary>
    public static DimensionType CoordinateType(Document doc, long coordinateType)
    {
        string name = RoutedPrefix + coordinateType;
        if (new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().FirstOrDefault(t => t.Name == name) is { } existing)
            return existing;
        var generic = doc.GetElement(new ElementId(coordinateType)) as DimensionType
            ?? throw new InvalidOperationException("Selecciona un tipo de coordenadas del proyecto.");
        var routed = (DimensionType)generic.Duplicate(name);
        routed.get_Parameter(SymbolParameter).Set(ElementId.InvalidElementId);
        return routed;
    }

    /// <summary>The glyph for a coordinate type: the type's own symbol once prepared, else the library's routed symbol.</summary>
    public static FamilySymbol Symbol(Document doc, long coordinateType)
    {
        var own = doc.GetElement(new ElementId(coordinateType))?.get_Parameter(SymbolParameter).AsElementId();
        if (own is not null && Prepared.ContainsKey((doc.GetHashCode(), own.Value)) && doc.GetElement(own) is FamilySymbol symbol)
            return symbol;
        return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(s => s.FamilyName.StartsWith(SymbolFamily, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Falta el símbolo de coordenadas enrutadas. Actualiza el catálogo de GeoSite.");
    }

    /// <summary>Remembers the measured symbol of a coordinate type so routed coordinates of that type draw it.</summary>
    public static void PrepareCustomSymbol(Document doc, FamilySymbol symbol, Document family, string hash)
    {
        Prepared[(doc.GetHashCode(), symbol.Id.Value)] = hash;
        GeoSiteLog.Write("ROUTED_SYMBOL_PREPARED", $"Symbol={symbol.Id.Value}; family={family.Title}; hash={hash}");
    }

    /// <summary>Copies the routed symbol family from the package library when the project lacks it.</summary>
    public static void EnsureSymbolLoaded(Document doc)
    {
        if (new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Any(s => s.FamilyName.StartsWith(SymbolFamily, StringComparison.Ordinal))) return;
        var library = System.IO.Path.Combine(DocumentationAssets.Folder, "3DS_GeoSite_Standards_Revit2026.rvt");
        if (!File.Exists(library)) return;
        var source = doc.Application.OpenDocumentFile(library);
        try
        {
            var ids = new FilteredElementCollector(source).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.FamilyName.StartsWith(SymbolFamily, StringComparison.Ordinal)).Select(s => s.Id).ToList();
            if (ids.Count == 0) return;
            using var tx = new Transaction(doc, "3DS GeoSite · Símbolo de coordenadas enrutadas");
            tx.Start();
            ElementTransformUtils.CopyElements(source, ids, doc, Transform.Identity, new CopyPasteOptions());
            if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit no pudo cargar el símbolo de coordenadas enrutadas.");
        }
        finally { source.Close(false); }
    }

    /// <summary>Draws a routed coordinate: its text at the head, the route as detail lines and the glyph at the route's end.</summary>
    public static SpotDimension Create(Document doc, View view, Reference vertexReference, XYZ vertex, long coordinateType,
        string prefix, XYZ head, List<XYZ> route, PropertyLine line)
    {
        var spot = doc.Create.NewSpotCoordinate(view, vertexReference, vertex, head, head, vertex, false);
        spot.ChangeTypeId(CoordinateType(doc, coordinateType).Id);
        CoordinateCaptionService.SetPoint(spot, prefix);
        spot.TextPosition = head;
        foreach (var (from, to) in route.Zip(route.Skip(1)).Where(leg => leg.First.DistanceTo(leg.Second) > 1e-9))
        {
            var part = doc.Create.NewDetailCurve(view, Line.CreateBound(from, to));
            Write(part, new Data("part", spot.UniqueId));
            DocumentationService.Mark(part, line);
        }
        var marker = Symbol(doc, coordinateType);
        if (!marker.IsActive) marker.Activate();
        var glyph = doc.Create.NewFamilyInstance(route[^1], marker, view);
        Write(glyph, new Data("part", spot.UniqueId));
        DocumentationService.Mark(glyph, line);
        Write(spot, new Data("coordinate", spot.UniqueId, route.Select(p => new[] { p.X, p.Y, p.Z }).ToList(), glyph.UniqueId));
        doc.Regenerate();
        return spot;
    }
}
