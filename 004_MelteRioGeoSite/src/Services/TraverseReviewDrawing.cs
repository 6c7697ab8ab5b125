/*
 * Draws survey segments to scale in a new 1:100 drafting view and tags elements as unverified.
 * Mark stores the error text in an Extensible Storage entity and, where the parameter allows,
 * writes a warning into the element's comments. IsMarked reads that entity back. Draw creates the
 * view, marks it, then adds a detail line or arc for each segment and a text note listing the
 * errors and omissions. It creates elements, so it needs an open transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

internal static class TraverseReviewDrawing
{
    /// <summary>
    /// Fixed schema identity; IsMarked finds the entity only through this same value.
    /// </summary>
    private static readonly Guid ReviewId = new("82A5853F-7648-49B1-9EA8-869417B57EC0");
    private const string Warning = "LINDERO PARA REVISIÓN · DATOS SIN CORREGIR";

    // The review marker lives in Extensible Storage on the element.
    public static void Mark(Element element, IEnumerable<string> errors)
    {
        var schema = Schema.Lookup(ReviewId);
        // The schema is built only when Lookup finds none, then reused by later calls.
        if (schema is null)
        {
            var builder = new SchemaBuilder(ReviewId);
            builder.SetSchemaName("MelteRioGeoSiteUncorrectedTraverse");
            builder.AddSimpleField("Errors", typeof(string));
            schema = builder.Finish();
        }
        var entity = new Entity(schema);
        entity.Set(schema.GetField("Errors"), string.Join(Environment.NewLine, errors));
        // Setting an entity of this schema replaces any earlier one, so only the latest error list
        // is kept.
        element.SetEntity(entity);
        var warning = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        // Also shows the warning in the element's comments when that parameter is writable;
        // the Extensible Storage entity remains the marker.
        if (warning is not null && !warning.IsReadOnly && warning.StorageType == StorageType.String)
            warning.Set(Warning);
    }

    public static bool IsMarked(Element element)
    {
        var schema = Schema.Lookup(ReviewId);
        // An element that was never marked returns an invalid entity rather than null.
        return schema is not null && element.GetEntity(schema).IsValid();
    }

    public static ViewDrafting Draw(Document doc,
        IReadOnlyList<TraverseReviewSegment> segments,
        IReadOnlyList<string> errors)
    {
        var family = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting) ??
            throw new InvalidOperationException("El proyecto necesita un tipo de vista de diseño.");
        var view = ViewDrafting.Create(doc, family.Id);
        // The view's own id keeps repeated drafting views from clashing on name.
        view.Name = $"3DS_LINDERO_PARA_REVISION_{view.Id.Value}";
        // Points are drawn in metres relative to the first point at 1:100;
        // the view is not georeferenced.
        view.Scale = 100;
        Mark(view, errors);
        if (segments.Count == 0)
            throw new InvalidOperationException("No hay tramos legibles para dibujar.");
        var origin = segments[0].Start;
        // Example: a point at E 500123.4, N 4200050.0 with origin E 500100.0, N 4200000.0 becomes
        // (23.4, 50.0) m, about (76.77, 164.04) internal feet.
        XYZ Local(double east, double north) => new(
            UnitUtils.ConvertToInternalUnits(east - origin.EastingMeters, UnitTypeId.Meters),
            UnitUtils.ConvertToInternalUnits(north - origin.NorthingMeters, UnitTypeId.Meters), 0);
        var drawn = 0;
        foreach (var segment in segments)
        {
            var start = Local(segment.Start.EastingMeters, segment.Start.NorthingMeters);
            var end = Local(segment.End.EastingMeters, segment.End.NorthingMeters);
            // Segments outside Revit's coordinate limits or shorter than its short-curve tolerance
            // are skipped and reported later as omitted.
            if (!XYZ.IsWithinLengthLimits(start) || !XYZ.IsWithinLengthLimits(end) ||
                start.DistanceTo(end) <= doc.Application.ShortCurveTolerance)
                continue;
            Curve curve;
            if (segment.Start.OutgoingArc is not null && !segment.UnresolvedArc)
            {
                // Arc through the midpoint of the resolved survey arc.
                var mid = SurveyArcMath.Resolve(segment.Start, segment.End).At(0.5);
                // Arc.Create takes the two ends and a third point on the arc.
                curve = Arc.Create(start, end, Local(mid.EastingMeters, mid.NorthingMeters));
            }
            else curve = Line.CreateBound(start, end);
            var item = doc.Create.NewDetailCurve(view, curve);
            // Unresolved arcs get a red, weight-4 override in this view only.
            if (segment.UnresolvedArc)
                view.SetElementOverrides(item.Id, new OverrideGraphicSettings()
                    .SetProjectionLineColor(new Color(210, 35, 35)).SetProjectionLineWeight(4));
            drawn++;
        }
        if (drawn == 0)
            throw new InvalidOperationException("Revit no puede dibujar los tramos legibles por su tamaño o ubicación.");
        // The note sits above the highest northing at the origin's easting and is shifted 2
        // internal feet north when it is created.
        var top = segments.SelectMany(s => new[] { s.Start, s.End }).Max(p => p.NorthingMeters);
        var labelPoint = Local(origin.EastingMeters, top);
        var typeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
        var message = "LINDERO PARA REVISIÓN · DATOS SIN CORREGIR" +
            "\nTrazo de referencia a escala, con origen local. Rojo: cuerda de un arco incompatible." +
            "\n" + string.Join("\n", errors);
        if (drawn < segments.Count)
            message += $"\n{segments.Count - drawn} tramos omitidos por tamaño o ubicación fuera del rango de Revit.";
        TextNote.Create(doc, view.Id, labelPoint + new XYZ(0, 2, 0), message, typeId);
        return view;
    }
}
