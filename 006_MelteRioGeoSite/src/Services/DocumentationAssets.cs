/*
 * Prepares a Revit document with the types GeoSite documents with and works out which way its
 * north-arrow family points. EnsureLoaded first runs the bearing, north, coordinate and text
 * steps. The local steps each open their own transaction only when something is missing or off. If
 * any of four named types is still absent, it opens the bundled standards project and copies in
 * only the absent ones. It then re-runs the north and unit normalizations inside that same
 * transaction and closes the source without saving. The north direction comes from a JSON
 * calibration file in the same Assets folder, with the Y axis as fallback.
 */
namespace MelteRio.GeoSite.Services;

using Autodesk.Revit.DB;
using System.Linq;
using System.Text.Json;

public static class DocumentationAssets
{
    public const string NorthFamilyName = "3DS_NORTH";
    /// <summary>Drawn by GeoSite: it carries the boundary it documents.</summary>
    public static bool Generated(Element? element) => element is not null && DocumentationService.GeneratedBoundary(element) is not null;
    /// <summary>A name GeoSite gives its own types.</summary>
    public static bool GeneratedName(string name) => name.StartsWith("3DS_", StringComparison.Ordinal);
    /// <summary>
    /// The Assets directory sits beside the loaded assembly; the null-forgiving operator assumes
    /// the assembly location has a parent directory.
    /// </summary>
    internal static string Folder => Path.Combine(Path.GetDirectoryName(typeof(DocumentationAssets).Assembly.Location)!, "Assets");

    public static void EnsureLoaded(Document target)
    {
        BearingLabelService.EnsureLoaded(target);
        NormalizeNorthTypes(target);
        RoutedCoordinateService.EnsureSymbolLoaded(target);
        NormalizeCoordinateUnits(target);
        EnsurePointTextTypes(target);
        var source = Path.Combine(Folder, "3DS_GeoSite_Standards_Revit2026.rvt");
        if (!File.Exists(source)) throw new InvalidOperationException("Falta la biblioteca 3DS del paquete. Reinstala GeoSite con su carpeta Assets.");
        // These name sets are taken once, before any copy, and serve both the early-exit test
        // below and the filter on the source types.
        var families = new FilteredElementCollector(target).OfClass(typeof(Family)).Cast<Family>().Select(f => f.Name).ToHashSet();
        var coords = new FilteredElementCollector(target).OfClass(typeof(DimensionType)).Cast<DimensionType>()
            .Where(t => t.StyleType == DimensionStyleType.SpotCoordinate).Select(t => t.Name).ToHashSet();
        var notes = new FilteredElementCollector(target).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().Select(t => t.Name).ToHashSet();
        if (families.Contains("3DS_BEARING") && families.Contains(NorthFamilyName) && coords.Contains("3DS_COORD") && notes.Contains("3DS_ARIAL_6.00 mm")) return;

        var sourceDoc = target.Application.OpenDocumentFile(source);
        try
        {
            // Because && binds tighter than ||, each line is its own clause. For the bearing and
            // north families every type is taken, but only when that family is absent from the
            // target.
            var ids = new FilteredElementCollector(sourceDoc).WhereElementIsElementType().Where(e =>
                    e is FamilySymbol s && (s.FamilyName == "3DS_BEARING" || s.FamilyName == NorthFamilyName) && !families.Contains(s.FamilyName) ||
                    e is DimensionType d && d.Name == "3DS_COORD" && !coords.Contains(d.Name) ||
                    e is TextNoteType n && n.Name == "3DS_ARIAL_6.00 mm" && !notes.Contains(n.Name))
                .Select(e => e.Id).ToList();
            // When the source holds none of the wanted types, this returns without error, and the
            // finally block still closes the source.
            if (ids.Count == 0) return;
            using var tx = new Transaction(target, "3DS GeoSite · Cargar biblioteca de documentación");
            tx.Start();
            var copy = new CopyPasteOptions();
            // On a name clash the target's existing type is kept and the incoming one is not used.
            copy.SetDuplicateTypeNamesHandler(new KeepProjectTypes());
            ElementTransformUtils.CopyElements(sourceDoc, ids, target, Transform.Identity, copy);
            // The earlier normalizations ran before the copy, so copied north types and a copied
            // 3DS_COORD are normalized here, in the same transaction.
            NormalizeNorthTypesInTransaction(target);
            NormalizeCoordinateUnitsInTransaction(target);
            // A failed commit throws, but the finally block still closes the source document.
            if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit no pudo cargar los tipos 3DS.");
            GeoSiteLog.Write("ASSETS_LOADED", $"{source}; tipos solicitados={ids.Count}");
        }
        finally { sourceDoc.Close(false); }
    }

    /// <summary>
    /// Adds Arial text types of 2, 4 and 6 mm by duplicating the document's first text note type.
    /// ArialName(6) gives "3DS_ARIAL_6.00 mm", the same name EnsureLoaded tests afterwards.
    /// </summary>
    private static void EnsurePointTextTypes(Document doc)
    {
        var types = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        var missing = new[] { 2d, 4d, 6d }.Where(mm => !types.Any(t => t.Name == ArialName(mm))).ToList();
        if (missing.Count == 0) return;
        using var tx = new Transaction(doc, "3DS GeoSite · Textos Arial de puntos");
        tx.Start();
        // If the project has no text type this throws after Start, and the using disposes the
        // uncommitted transaction.
        var baseType = types.FirstOrDefault() ?? throw new InvalidOperationException("El proyecto necesita un tipo de texto.");
        foreach (var mm in missing)
        {
            var type = (TextNoteType)baseType.Duplicate(ArialName(mm));
            type.get_Parameter(BuiltInParameter.TEXT_FONT).Set("Arial");
            // Text size is stored in Revit internal units (feet), so 6 mm becomes about 0.0197.
            type.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters));
        }
        if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("No se confirmaron los textos 3DS.");
    }

    private static void NormalizeCoordinateUnits(Document doc)
    {
        // Uses the same test as the loop below, so a transaction is opened only when some
        // 3DS_COORD type needs changing; accuracy is compared with a 1e-9 tolerance.
        if (!new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
            .Any(t => t.Name == "3DS_COORD" && (t.GetUnitsFormatOptions().UseDefault || t.GetUnitsFormatOptions().GetUnitTypeId() != UnitTypeId.Meters || Math.Abs(t.GetUnitsFormatOptions().Accuracy - 0.001) > 1e-9))) return;
        using var tx = new Transaction(doc, "3DS GeoSite · Unidades propias de coordenadas");
        tx.Start();
        NormalizeCoordinateUnitsInTransaction(doc);
        if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("No se confirmaron las unidades de coordenadas 3DS.");
    }

    private static void NormalizeCoordinateUnitsInTransaction(Document doc)
    {
        foreach (var type in new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().Where(t =>
            t.Name == "3DS_COORD" && (t.GetUnitsFormatOptions().UseDefault || t.GetUnitsFormatOptions().GetUnitTypeId() != UnitTypeId.Meters || Math.Abs(t.GetUnitsFormatOptions().Accuracy - 0.001) > 1e-9)))
        {
            // Fixed metre formatting that ignores project units: with 0.001 accuracy and trailing
            // zeros kept, 1234.5 displays as 1234.500, without digit grouping.
            var options = new FormatOptions(UnitTypeId.Meters)
            {
                UseDefault = false,
                Accuracy = 0.001,
                SuppressTrailingZeros = false,
                UseDigitGrouping = false
            };
            type.SetUnitsFormatOptions(options);
            GeoSiteLog.Write("COORDINATE_UNITS_EXPLICIT", $"Tipo={type.Id.Value}; metros; 0.001 m; independiente de unidades del proyecto");
        }
    }

    private static void NormalizeNorthTypes(Document doc)
    {
        // A transaction is opened only when some type of the north family lacks the 3DS_ prefix.
        if (!new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Any(s => s.FamilyName == NorthFamilyName && !s.Name.StartsWith("3DS_", StringComparison.Ordinal))) return;
        using var tx = new Transaction(doc, "3DS GeoSite · Codificar tipos de norte");
        tx.Start();
        NormalizeNorthTypesInTransaction(doc);
        if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("No se pudo guardar la codificación 3DS del norte.");
    }

    private static void NormalizeNorthTypesInTransaction(Document doc)
    {
        foreach (var symbol in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(s => s.FamilyName == NorthFamilyName && !s.Name.StartsWith("3DS_", StringComparison.Ordinal)))
        {
            // "Minimal North Arrow 2" becomes "3DS_NORTH_CENTRAL"; any other type gets its id,
            // e.g. id 12345 gives "3DS_NORTH_12345". Both names carry the prefix, so later runs
            // skip them.
            symbol.Name = symbol.Name == "Minimal North Arrow 2" ? "3DS_NORTH_CENTRAL" : "3DS_NORTH_" + symbol.Id.Value;
        }
    }

    /// <summary>
    /// With no instance, no instance rotation is added, so only the calibrated type angle or the Y
    /// fallback is returned.
    /// </summary>
    public static XYZ NorthLocalDirection(FamilySymbol symbol)
        => ResolveNorthDirection(symbol, null);

    public static XYZ NorthLocalDirection(FamilyInstance instance)
        => ResolveNorthDirection(instance.Symbol, instance);

    /// <summary>
    /// Reads the JSON on every call and matches the family plus the type name or an alias. A
    /// missing required property makes GetProperty throw. Worked example: degreesFromX 90, rotation
    /// parameter 0.5236 rad (30°) and calibration 0 give 120°, so the result is about (-0.5, 0.866,
    /// 0).
    /// </summary>
    private static XYZ ResolveNorthDirection(FamilySymbol symbol, FamilyInstance? instance)
    {
        var path = Path.Combine(Folder, "north-axis.json");
        if (File.Exists(path))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.GetProperty("family").GetString() == symbol.FamilyName &&
                (root.GetProperty("type").GetString() == symbol.Name || root.TryGetProperty("typeAliases", out var aliases) && aliases.EnumerateArray().Any(a => a.GetString() == symbol.Name)))
            {
                var angle = root.GetProperty("degreesFromX").GetDouble() * Math.PI / 180d;
                if (instance is not null && root.TryGetProperty("instanceRotationParameter", out var rotationName))
                {
                    var p = instance.LookupParameter(rotationName.GetString()!);
                    if (p is not { HasValue: true, StorageType: StorageType.Double })
                        throw new InvalidOperationException("No se pudo leer el giro interno del norte 3DS. Revisa la familia seleccionada.");
                    // The parameter value is read in radians, and the calibration angle is
                    // converted from degrees before it is subtracted; rotationAtCalibrationDegrees
                    // must exist whenever instanceRotationParameter does.
                    angle += p.AsDouble() - root.GetProperty("rotationAtCalibrationDegrees").GetDouble() * Math.PI / 180d;
                }
                return new XYZ(Math.Cos(angle), Math.Sin(angle), 0);
            }
        }
        // When the file is missing or does not describe this family and type, north is taken as
        // local +Y.
        return XYZ.BasisY;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, so 2 gives "3DS_ARIAL_2.00 mm" on
    /// any system locale.
    /// </summary>
    internal static string ArialName(double mm) => "3DS_ARIAL_" + mm.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " mm";

    private sealed class KeepProjectTypes : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            => DuplicateTypeAction.UseDestinationTypes;
    }
}
