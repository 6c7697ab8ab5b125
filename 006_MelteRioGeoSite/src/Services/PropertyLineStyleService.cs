/*
 * Gives Revit property lines a shared line style and per-view graphic overrides. DefaultPattern
 * finds or creates a double-dash line pattern, and ApplyDefault uses it when it creates the style
 * subcategory under Lines, then copies the style onto one line in a view. Apply takes the color,
 * weight and pattern from a request and writes them into that subcategory. It then overrides the
 * requested lines in the active view, or every property line when no ids are given. Every method
 * creates or modifies elements, so Revit requires an open transaction.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

public static class PropertyLineStyleService
{
    public const string StyleName = "3DS_PROPERTY_LINE";
    public const string DefaultPatternName = "3DS_PROPERTY_LINE_TRAZO_DOBLE";

    public static ElementId DefaultPattern(Document doc)
    {
        var patterns = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement))
            .Cast<LinePatternElement>().ToList();
        // An exact match on the plugin's own name wins; otherwise an existing "Trazo doble" or
        // "Double dash" pattern is reused, ignoring case, before a new one is made.
        var existing = patterns.FirstOrDefault(p => p.Name == DefaultPatternName)
            ?? patterns.FirstOrDefault(p => p.Name.Equals("Trazo doble", StringComparison.OrdinalIgnoreCase)
                || p.Name.Equals("Double dash", StringComparison.OrdinalIgnoreCase));
        // Segment lengths are given in millimetres and converted to Revit internal units, so the
        // pattern below repeats every 6+2+2+2 = 12 mm.
        static double Mm(double x) => UnitUtils.ConvertToInternalUnits(x, UnitTypeId.Millimeters);
        if (existing != null) return existing.Id;
        var pattern = new LinePattern(DefaultPatternName);
        pattern.SetSegments(
        [
            new LinePatternSegment(LinePatternSegmentType.Dash, Mm(6)),
            new LinePatternSegment(LinePatternSegmentType.Space, Mm(2)),
            new LinePatternSegment(LinePatternSegmentType.Dash, Mm(2)),
            new LinePatternSegment(LinePatternSegmentType.Space, Mm(2))
        ]);
        return LinePatternElement.Create(doc, pattern).Id;
    }

    public static void ApplyDefault(Autodesk.Revit.DB.PropertyLine line)
        => ApplyDefault(line, line.Document.ActiveView);

    public static void ApplyDefault(Autodesk.Revit.DB.PropertyLine line, Autodesk.Revit.DB.View view)
    {
        var document = line.Document;
        var root = document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        var generic = root.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == StyleName);
        // Color, weight and pattern are set only when the subcategory is newly created; an
        // existing style keeps whatever values it already has.
        if (generic == null)
        {
            generic = document.Settings.Categories.NewSubcategory(root, StyleName);
            generic.LineColor = new Color(0, 128, 255);
            generic.SetLineWeight(6, GraphicsStyleType.Projection);
            generic.SetLinePatternId(DefaultPattern(document), GraphicsStyleType.Projection);
        }
        // A style that still has the default blue color and weight 6 but a solid pattern is
        // switched to the double-dash pattern; any other customised style is left untouched.
        if (generic.GetLinePatternId(GraphicsStyleType.Projection) == LinePatternElement.GetSolidPatternId()
            && generic.LineColor.Red == 0 && generic.LineColor.Green == 128 && generic.LineColor.Blue == 255
            && generic.GetLineWeight(GraphicsStyleType.Projection) == 6)
        {
            generic.SetLinePatternId(DefaultPattern(document), GraphicsStyleType.Projection);
        }
        // The subcategory changes above are kept even when the view refuses overrides; only the
        // per-element override is skipped and logged.
        if (!view.AreGraphicsOverridesAllowed())
        {
            GeoSiteLog.Write("PROPERTY_LINE_STYLE_DEFERRED", $"Boundary={line.Id.Value}; view={view.Id.Value}; type={view.ViewType}; native geometry remains valid.");
            return;
        }
        var settings = view.GetElementOverrides(line.Id);
        // GetLineWeight can return null, in which case weight 6 is used.
        settings.SetProjectionLineColor(generic.LineColor)
            .SetProjectionLineWeight(generic.GetLineWeight(GraphicsStyleType.Projection) ?? 6)
            .SetProjectionLinePatternId(generic.GetLinePatternId(GraphicsStyleType.Projection));
        view.SetElementOverrides(line.Id, settings);
    }

    public static void Apply(UIApplication app, GeoSiteRequest request)
    {
        var document = app.ActiveUIDocument.Document;
        var activeView = document.ActiveView;
        // The active view is checked first so that no style change is made when no override could
        // follow.
        if (!activeView.AreGraphicsOverridesAllowed())
            throw new InvalidOperationException("Abre una planta o vista de modelo para aplicar el estilo gráfico del lindero.");

        if (!GeoSiteColor.TryParse(request.LineColorHex, out var r, out var g, out var b))
            throw new InvalidOperationException("Color inválido. Usa #RRGGBB o R,G,B entre 0 y 255.");
        // Packs the channels as 0xRRGGBB, e.g. r=0, g=128, b=255 gives 0x0080FF; the value is
        // unpacked again for the Color and logged as "#0080FF".
        uint bgr = ((uint)r << 16) | ((uint)g << 8) | b;
        ElementId patternId;
        if (request.LineWeight is < 1 or > 16) throw new InvalidOperationException("El grosor debe estar entre 1 y 16.");
        patternId = new ElementId(request.LinePatternId);
        // When a reference project is named, the pattern id from the request is replaced.
        if (!string.IsNullOrWhiteSpace(request.ReferenceProject))
        {
            // A reference project uses different pattern element ids.
            // Resolve a native clone of its pattern in this document.
            var source = app.Application.Documents.Cast<Document>()
                .FirstOrDefault(d => !d.IsFamilyDocument && (d.PathName == request.ReferenceProject || d.Title == request.ReferenceProject))
                ?? throw new InvalidOperationException("El proyecto de referencia ya no está abierto.");
            var sourceStyle = source.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories.Cast<Category>()
                .FirstOrDefault(c => c.Name.Equals("LINEA DE PROPIEDAD", StringComparison.OrdinalIgnoreCase)
                    || c.Name.Equals(StyleName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("No se encontró LINEA DE PROPIEDAD o 3DS_PROPERTY_LINE en la referencia.");
            // If the reference style's pattern is not a pattern element, for example the solid
            // pattern, solid is used here as well.
            if (source.GetElement(sourceStyle.GetLinePatternId(GraphicsStyleType.Projection)) is LinePatternElement sourcePattern)
            {
                const string patternName = "3DS_PROPERTY_LINE_PATTERN";
                var target = new FilteredElementCollector(document).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>()
                    .FirstOrDefault(p => p.Name == patternName);
                var patternData = new LinePattern(patternName);
                patternData.SetSegments(sourcePattern.GetLinePattern().GetSegments());
                // The clone always uses one fixed name, so each call overwrites the segments of
                // the same pattern element instead of adding a new one.
                if (target == null) target = LinePatternElement.Create(document, patternData);
                else target.SetLinePattern(patternData);
                patternId = target.Id;
            }
            else
            {
                patternId = LinePatternElement.GetSolidPatternId();
            }
        }
        // The solid pattern id is accepted without an element lookup; any other id must resolve to
        // a line pattern in this document.
        if (patternId != LinePatternElement.GetSolidPatternId() && document.GetElement(patternId) is not LinePatternElement)
            throw new InvalidOperationException("Selecciona un patrón del proyecto.");

        var colorValue = new Color((byte)(bgr >> 16), (byte)(bgr >> 8), (byte)bgr);
        var root = document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        var generic = root.SubCategories.Cast<Category>()
            .FirstOrDefault(c => c.Name == StyleName)
            ?? document.Settings.Categories.NewSubcategory(root, StyleName);
        generic.LineColor = colorValue;
        generic.SetLineWeight(request.LineWeight, GraphicsStyleType.Projection);
        generic.SetLinePatternId(patternId, GraphicsStyleType.Projection);

        // An empty id list means every property line in the document is restyled.
        var ids = request.ExistingLineIds.Count > 0 ? request.ExistingLineIds
            : new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.PropertyLine)).Select(e => e.Id.Value).ToList();
        foreach (var id in ids)
        {
            // Lines earlier in the list already have their overrides set when this throws.
            if (document.GetElement(new ElementId(id)) is not Autodesk.Revit.DB.PropertyLine) throw new InvalidOperationException("El elemento seleccionado ya no es un lindero.");
            var settings = activeView.GetElementOverrides(new ElementId(id));
            settings.SetProjectionLineColor(colorValue).SetProjectionLineWeight(request.LineWeight).SetProjectionLinePatternId(patternId);
            activeView.SetElementOverrides(new ElementId(id), settings);
        }
        GeoSiteLog.Write("PROPERTY_LINE_STYLE", $"{StyleName}; color=#{bgr:X6}; grosor={request.LineWeight}; patrón={patternId.Value}; vista={activeView.Id.Value}; linderos={ids.Count}");
    }
}
