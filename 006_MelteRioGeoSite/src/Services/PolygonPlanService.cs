/*
 * Creates Revit floor plans that each isolate chosen property-line polygons, and tags each plan
 * with an extensible-storage record that lists its boundaries so later calls can find and adjust
 * those plans. Create works inside the caller's open transaction under its own sub-transaction. It
 * builds one plan per polygon or one combined plan, hides every other property line, and fits the
 * view range and crop box to the polygons. It then checks what the view shows before committing.
 * Boundaries and ReadViews read that record back, and EnsureDocumentationMargin uses it to widen
 * an existing crop box.
 */
namespace MelteRio.GeoSite.Services;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Models;
using System.Text.Json;

/// <summary>Plantas para verificar polígonos; los linderos de cada vista se guardan en el RVT.</summary>
public static class PolygonPlanService
{
    /// <summary>
    /// Identifies the storage schema; the readers look it up by this GUID, so changing it orphans
    /// the records already saved in projects.
    /// </summary>
    static readonly Guid Id = new("917527F1-738A-4B2B-90D2-63CF3D0C0519");
    /// <summary>
    /// Serialized to JSON and stored in the schema's single "Data" string field; Boundaries holds
    /// element UniqueIds rather than ElementIds.
    /// </summary>
    sealed record Stamp(List<string> Boundaries, bool Combined);
    static Schema DataSchema
    {
        get
        {
            // The schema is registered only here, so until the first Create in a session it can be
            // missing and the readers return null or an empty list.
            if (Schema.Lookup(Id) is { } schema) return schema;
            SchemaBuilder builder = new(Id);
            builder.SetSchemaName("MelteRioGeoSitePolygonPlan");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Data", typeof(string));
            return builder.Finish();
        }
    }

    /// <summary>
    /// Returns null when the schema is not registered or the view carries no record; otherwise it
    /// returns the stored UniqueIds, which may name elements deleted since.
    /// </summary>
    public static List<string> Boundaries(View view)
    {
        if (Schema.Lookup(Id) is not { } schema) return null;
        Entity e = view.GetEntity(schema); if (!e.IsValid()) return null;
        return JsonSerializer.Deserialize<Stamp>(e.Get<string>(schema.GetField("Data")))?.Boundaries;
    }
    /// <summary>
    /// Lists non-template plan views that carry a record, sorted by name, with the element id as
    /// the option's Id.
    /// </summary>
    public static List<CatalogOption> ReadViews(Document doc)
    {
        if (Schema.Lookup(Id) is not { } schema) return new();
        return new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .Where(v => !v.IsTemplate && v.GetEntity(schema).IsValid()).OrderBy(v => v.Name)
            .Select(v => new CatalogOption { Id = v.Id.Value, Label = v.Name }).ToList();
    }
    /// <summary>Widens the crop box so the stored boundaries keep a paper margin.</summary>
    public static void EnsureDocumentationMargin(
        Document doc, View view, double minimumPaperMillimeters = 30)
    {
        // Only views produced by Create have a record; other views, or views whose crop is off,
        // are left untouched.
        List<string> boundaries = Boundaries(view);
        if (boundaries is null || !view.CropBoxActive) return;
        // Boundaries deleted since the plan was made are skipped rather than reported.
        List<PropertyLine> lines = boundaries.Select(uid => doc.GetElement(uid) as PropertyLine)
            .Where(l => l is not null).ToList();
        BoundingBoxXYZ crop = view.CropBox;
        Transform inverse = crop.Transform.Inverse;
        // Each bounding box gives eight corners, taken to model space by its own transform and
        // then into crop-box coordinates, so X and Y below are measured across the view.
        List<XYZ> points = lines.Select(l => l.get_BoundingBox(null)).Where(b => b is not null)
            .SelectMany(b => new[] { b.Min.X, b.Max.X }.SelectMany(x => new[] { b.Min.Y, b.Max.Y }
                .SelectMany(y => new[] { b.Min.Z, b.Max.Z }
                    .Select(z => inverse.OfPoint(b.Transform.OfPoint(new XYZ(x, y, z)))))))
            .ToList();
        if (points.Count == 0) return;
        // The paper margin is never below 30 mm and is scaled to model length: at 1:200, 30 mm
        // becomes 6 m in the model.
        double margin = UnitUtils.ConvertToInternalUnits(Math.Max(30, minimumPaperMillimeters) * view.Scale,
            UnitTypeId.Millimeters);
        // Each side only grows: the existing crop edge wins whenever it already lies farther out
        // than the polygon extent plus margin, and Z stays as it was.
        crop.Min = new XYZ(Math.Min(crop.Min.X, points.Min(p => p.X) - margin),
            Math.Min(crop.Min.Y, points.Min(p => p.Y) - margin), crop.Min.Z);
        crop.Max = new XYZ(Math.Max(crop.Max.X, points.Max(p => p.X) + margin),
            Math.Max(crop.Max.Y, points.Max(p => p.Y) + margin), crop.Max.Z);
        view.CropBox = crop;
    }
    public static Report Create(Document doc, GeoSiteRequest request)
    {
        // Setting views and storage needs an open transaction; the sub-transaction below rolls
        // back every view of this call if any later check throws.
        if (!doc.IsModifiable)
            throw new InvalidOperationException("La creación de plantas requiere una operación activa en Revit.");
        int defaultScale = request.PlanScale;
        if (defaultScale is < 1 or > 10_000)
            throw new InvalidOperationException("La escala debe estar entre 1 y 10000.");
        // Duplicate ids collapse, so Report.Polygons counts distinct polygons.
        List<PropertyLine> polygons = request.ExistingLineIds.Distinct()
            .Select(id => doc.GetElement(new ElementId(id)) as PropertyLine
                ?? throw new InvalidOperationException("Un polígono ya no existe. Vuelve a leer el proyecto."))
            .ToList();
        if (polygons.Count == 0) throw new InvalidOperationException("Selecciona al menos un polígono del proyecto.");
        // Per-polygon scales are validated only for separate plans, because a combined plan always
        // uses the request's scale.
        if (!request.CombinedPolygonPlan && polygons.Any(l =>
                request.PolygonPlanScales.TryGetValue(l.Id.Value, out int customScale)
                && customScale is < 1 or > 10_000))
            throw new InvalidOperationException("Una escala individual no es válida. Usa enteros entre 1 y 10000.");
        List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => Math.Abs(l.Elevation)).ToList();
        // A level id of 0 means the active plan's level, or failing that the level whose elevation
        // is closest to zero.
        Level level = request.PlanLevelId == 0
            ? (doc.ActiveView as ViewPlan)?.GenLevel ?? levels.FirstOrDefault()
                ?? throw new InvalidOperationException("El proyecto necesita un nivel para crear la planta.")
            : doc.GetElement(new ElementId(request.PlanLevelId)) as Level
                ?? throw new InvalidOperationException("El nivel elegido ya no existe.");
        using SubTransaction tx = new(doc); tx.Start();
        ViewFamilyType planType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan
                && t.Name == "3DS_POLIGONAL");
        // Without the exclusive type, it is duplicated from the first floor plan type.
        if (planType is null)
        {
            ViewFamilyType defaultType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan)
                ?? throw new InvalidOperationException("El proyecto no permite crear vistas de planta arquitectónica.");
            // The duplicated type is kept and found by name on later calls.
            planType = (ViewFamilyType)defaultType.Duplicate("3DS_POLIGONAL");
        }
        // Every property line in the project, used below to hide those outside each group.
        List<PropertyLine> documentPolygons = new FilteredElementCollector(doc).OfClass(typeof(PropertyLine))
            .Cast<PropertyLine>().ToList();
        // A combined request yields one group holding all polygons; otherwise each polygon gets
        // its own plan.
        List<List<PropertyLine>> groups = request.CombinedPolygonPlan
            ? new() { polygons }
            : polygons.Select(l => new List<PropertyLine> { l }).ToList();
        // Case-insensitive, and updated after each new view so plans made in this same loop cannot
        // clash.
        HashSet<string> existingNames = new FilteredElementCollector(doc).OfClass(typeof(View))
            .Cast<View>().Select(v => v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<long> ids = new();
        foreach (List<PropertyLine> group in groups)
        {
            ViewPlan view = ViewPlan.Create(doc, planType.Id, level.Id);
            view.ViewTemplateId = ElementId.InvalidElementId;   // the view's own settings apply
            view.Scale = request.CombinedPolygonPlan
                || !request.PolygonPlanScales.TryGetValue(group[0].Id.Value, out int scale)
                    ? defaultScale : scale;
            view.DisplayStyle = DisplayStyle.HLR;
            view.DetailLevel = ViewDetailLevel.Fine;
            // With six polygons whose ids are 11 to 16 the suffix is CONJUNTO_11_12_13_14_MAS_2; a
            // combined request with one polygon uses the bare id.
            string suffix = group.Count == 1
                ? group[0].Id.Value.ToString()
                : "CONJUNTO_" + string.Join("_", group.Take(4).Select(l => l.Id.Value))
                    + (group.Count > 4 ? $"_MAS_{group.Count - 4}" : "");   // valid Revit + Windows file name
            // Only the client supplies a prefix; the automatic designation remains intact otherwise.
            string supplied = request.PlanLabel.Trim();
            if (supplied.IndexOfAny(new[]
                { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' }) >= 0)
                throw new InvalidOperationException("El nombre de vista contiene caracteres no admitidos por Revit.");
            // A typed label gets a two-digit ordinal only when several plans are made, giving
            // "Lote 01", "Lote 02".
            string baseName = supplied.Length == 0 ? "3DS_POLIGONAL_" + suffix
                : groups.Count == 1 ? supplied : supplied + " " + (ids.Count + 1).ToString("00");
            // Typed text is used as is; automatic names start at _01; a taken name gets the next number.
            string name = supplied.Length > 0 ? baseName : baseName + "_01";
            // If "3DS_POLIGONAL_345_01" is taken the loop tries _02, then _03; a taken typed label
            // "Lote" becomes "Lote_02".
            for (int sequence = 1; existingNames.Contains(name); sequence++)
                name = $"{baseName}_{sequence + 1:00}";
            view.Name = name; existingNames.Add(view.Name);
            foreach (PropertyLine line in group)
            {
                // Unhides the line's category and each parent category, so a hidden parent cannot
                // suppress the polygon.
                for (Category category = line.Category; category is not null; category = category.Parent)
                    if (view.CanCategoryBeHidden(category.Id)) view.SetCategoryHidden(category.Id, false);
                PropertyLineStyleService.ApplyDefault(line, view);
            }
            // Every other property line is hidden so only the chosen polygons remain.
            HashSet<ElementId> selectedIds = group.Select(l => l.Id).ToHashSet();
            List<PropertyLine> hidden = documentPolygons
                .Where(l => !selectedIds.Contains(l.Id)).ToList();
            // Checked before hiding anything, so a single unhidable line aborts the whole call.
            if (hidden.Any(l => !l.CanBeHidden(view)))
                throw new InvalidOperationException(
                    "Revit no permite aislar uno de los linderos en esta vista. No se creó ninguna planta.");
            if (hidden.Count > 0) view.HideElements(hidden.Select(l => l.Id).ToList());
            doc.Regenerate();
            // Bounding box corners of the polygons in model coordinates.
            List<XYZ> points = group.Select(l => l.get_BoundingBox(null)
                    ?? throw new InvalidOperationException("No se pudo medir la extensión de un polígono."))
                .ToList()
                .SelectMany(b => new[] { b.Min.X, b.Max.X }.SelectMany(x => new[] { b.Min.Y, b.Max.Y }
                    .SelectMany(y => new[] { b.Min.Z, b.Max.Z }
                        .Select(z => b.Transform.OfPoint(new XYZ(x, y, z))))))
                .ToList();
            // Vertical extent of the group, used to place the view range around the polygons
            // instead of at the level.
            double minZ = points.Min(p => p.Z), maxZ = points.Max(p => p.Z);
            // 1 m buffer around the polygons' elevation range.
            double rangeBuffer = UnitUtils.ConvertToInternalUnits(1, UnitTypeId.Meters);
            using (PlanViewRange range = view.GetViewRange())
            {
                foreach (PlanViewPlane plane in new[] { PlanViewPlane.TopClipPlane, PlanViewPlane.CutPlane,
                         PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane })
                    range.SetLevelId(plane, level.Id);
                // Offsets are relative to the level, so top, cut, bottom and depth stay ordered:
                // with the level at 0 and polygons at 10 m, the top clip is at 12 m, the cut at 11
                // m, the bottom at 9 m and the view depth at 8 m.
                range.SetOffset(PlanViewPlane.TopClipPlane, maxZ - level.Elevation + 2 * rangeBuffer);
                range.SetOffset(PlanViewPlane.CutPlane, maxZ - level.Elevation + rangeBuffer);
                range.SetOffset(PlanViewPlane.BottomClipPlane, minZ - level.Elevation - rangeBuffer);
                range.SetOffset(PlanViewPlane.ViewDepthPlane, minZ - level.Elevation - 2 * rangeBuffer);
                view.SetViewRange(range);
            }
            BoundingBoxXYZ crop = view.CropBox;
            Transform cropInverse = crop.Transform.Inverse;
            List<XYZ> cropPoints = points.Select(cropInverse.OfPoint).ToList();
            // Unlike EnsureDocumentationMargin, the crop is replaced outright with a fixed 30 mm
            // paper margin at the view's scale.
            double margin = UnitUtils.ConvertToInternalUnits(30 * view.Scale, UnitTypeId.Millimeters);
            crop.Min = new XYZ(cropPoints.Min(p => p.X) - margin, cropPoints.Min(p => p.Y) - margin, crop.Min.Z);
            crop.Max = new XYZ(cropPoints.Max(p => p.X) + margin, cropPoints.Max(p => p.Y) + margin, crop.Max.Z);
            // The crop is left active, which EnsureDocumentationMargin requires before it acts on
            // this view.
            view.CropBox = crop; view.CropBoxActive = true; view.CropBoxVisible = false;
            // Using DataSchema here registers the schema on first use, after which Boundaries and
            // ReadViews can find the record.
            Entity entity = new(DataSchema);
            entity.Set(DataSchema.GetField("Data"),
                JsonSerializer.Serialize(new Stamp(group.Select(l => l.UniqueId).ToList(),
                    request.CombinedPolygonPlan)));
            view.SetEntity(entity);
            PolygonViewFilterService.Apply(doc, view);
            doc.Regenerate();
            // After filters are applied, the property lines the view actually shows must match the
            // group exactly; any extra or missing line throws and rolls back.
            HashSet<ElementId> verifiedIds = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(PropertyLine)).Select(l => l.Id).ToHashSet();
            if (!selectedIds.SetEquals(verifiedIds))
                throw new InvalidOperationException("La vista no muestra exactamente los polígonos elegidos. No se creó ninguna planta.");
            ids.Add(view.Id.Value);
            GeoSiteLog.Write("POLYGON_PLAN_CREATED", JsonSerializer.Serialize(new
            {
                viewId = view.Id.Value,
                viewName = view.Name,
                levelId = level.Id.Value,
                scale = view.Scale,
                polygonIds = group.Select(l => l.Id.Value),
                combined = request.CombinedPolygonPlan
            }), null);
        }
        // The sub-transaction is committed only after every group passes; the caller's outer
        // transaction still has to commit.
        tx.Commit(); return new Report(ids, polygons.Count, request.CombinedPolygonPlan);
    }
    /// <summary>
    /// ViewIds follows the order of the groups.
    /// </summary>
    public sealed record Report(List<long> ViewIds, int Polygons, bool Combined);
}
