/*
 * Confirm accepts a model point only if its current shared position matches the given metres
 * within 1 mm on every axis. It then stores the point, the active location's id, and that position
 * and angle as a JSON snapshot. IsVerified recomputes the shared position of the stored point and
 * compares it with the snapshot, so any later change to the shared coordinates or the active
 * location makes it false. It is also false before any Confirm. ToInternal turns shared metres
 * into an internal point measured from the internal origin. MoveSymbol moves a base-point marker
 * and throws if the origin's shared position changed.
 */
using System;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Stores a verified snapshot of the shared-coordinate reference and checks whether it still holds.
/// </summary>
public static class GeoreferenceStateService
{
    private static readonly Guid Id = new("DF9BDF92-660C-4E20-B9C2-AE4E567F8492");
    private sealed record Reference(string Location, double X, double Y, double Z,
        double East, double North, double Elevation, double Angle);

    private static Schema GetSchema()
    {
        var existing = Schema.Lookup(Id);
        if (existing != null) return existing;
        var builder = new SchemaBuilder(Id);
        builder.SetSchemaName("MelteRioGeoSiteVerifiedReference");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField("Reference", typeof(string));
        return builder.Finish();
    }

    public static void Confirm(Document doc, XYZ point, double east, double north, double elevation)
    {
        static double F(double m) => UnitUtils.ConvertToInternalUnits(m, UnitTypeId.Meters);
        ProjectPosition p = doc.ActiveProjectLocation.GetProjectPosition(point);
        // 1 mm expressed in feet, about 0.00328.
        double tolerance = F(0.001);
        // The nested Max picks the largest axis error. For example, errors of 0.5 mm east and 2 mm
        // north give 2 mm, which exceeds 1 mm and throws.
        if (Math.Max(Math.Abs(p.EastWest - F(east)), Math.Max(Math.Abs(p.NorthSouth - F(north)),
            Math.Abs(p.Elevation - F(elevation)))) > tolerance)
            throw new InvalidOperationException("La referencia indicada no coincide con las coordenadas compartidas actuales. Asigna las coordenadas o revisa el punto físico.");

        Schema schema = GetSchema();
        var entity = new Entity(schema);
        // Unlike the metre inputs, the shared values are stored in internal units, which is what
        // IsVerified compares against.
        entity.Set(schema.GetField("Reference"), JsonSerializer.Serialize(
            new Reference(doc.ActiveProjectLocation.UniqueId, point.X, point.Y, point.Z, p.EastWest, p.NorthSouth, p.Elevation, p.Angle)));
        doc.ProjectInformation.SetEntity(entity);
    }

    public static bool IsVerified(Document doc)
    {
        Schema? schema = Schema.Lookup(Id);
        if (schema == null) return false;
        var entity = doc.ProjectInformation.GetEntity(schema);
        if (!entity.IsValid()) return false;
        var r = JsonSerializer.Deserialize<Reference>(entity.Get<string>(schema.GetField("Reference")));
        // The snapshot belongs to one project location, so switching the active location counts as
        // unverified.
        if (r == null || r.Location != doc.ActiveProjectLocation.UniqueId) return false;
        // Re-evaluates the stored point with the current coordinates. If they moved or rotated
        // since Confirm, the values differ from the snapshot.
        ProjectPosition p = doc.ActiveProjectLocation.GetProjectPosition(new XYZ(r.X, r.Y, r.Z));
        double tolerance = UnitUtils.ConvertToInternalUnits(0.001, UnitTypeId.Meters);
        // Distances use the same 1 mm limit. The angle, in radians, must match within 1e-9.
        return Math.Max(Math.Abs(p.EastWest - r.East), Math.Max(Math.Abs(p.NorthSouth - r.North),
            Math.Abs(p.Elevation - r.Elevation))) < tolerance
            && Math.Abs(p.Angle - r.Angle) < 1e-9;
    }

    public static XYZ ToInternal(Document doc, double east, double north, double elevation)
    {
        static double M(double f) => UnitUtils.ConvertFromInternalUnits(f, UnitTypeId.Meters);
        // Measuring from the internal origin, not the base point, makes the result an absolute
        // internal position.
        ProjectPosition current = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        XYZ delta = SharedCoordinateTransform2D.FromDocument(doc).SharedDeltaMetersToInternalVector(
            east - M(current.EastWest), north - M(current.NorthSouth));
        // For example, an elevation of 12 m with the origin at 10 m gives Z of 2 m, about 6.56 ft.
        var target = new XYZ(delta.X, delta.Y,
            UnitUtils.ConvertToInternalUnits(elevation - M(current.Elevation), UnitTypeId.Meters));
        if (!XYZ.IsWithinLengthLimits(target))
            throw new InvalidOperationException("Estas coordenadas quedan fuera del área de trabajo válida de Revit. Revisa la georreferencia.");
        return target;
    }

    public static void MoveSymbol(Document doc, BasePoint point, XYZ target)
    {
        // The origin's shared position before the move, used to detect any change afterwards.
        ProjectPosition before = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        bool wasPinned = point.Pinned;
        // Clipping is recorded only for a shared point.
        bool wasClipped = point.IsShared && point.Clipped;
        if (wasPinned) point.Pinned = false;
        if (point.IsShared) point.Clipped = false;
        // The pin is released and, for a shared point, clipping is off. The element moves by the
        // gap between its current and target positions.
        ElementTransformUtils.MoveElement(doc, point.Id, target - point.Position);
        // Regenerates so the move takes effect before the pin and clip states are restored.
        doc.Regenerate();
        if (point.IsShared) point.Clipped = wasClipped;
        point.Pinned = wasPinned;
        // Regenerates again so the final shared position is read after every change.
        doc.Regenerate();
        ProjectPosition after = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        // The limits are 1e-7 internal units for each distance and 1e-10 for the angle.
        if (Math.Abs(before.EastWest - after.EastWest) > 1e-7 || Math.Abs(before.NorthSouth - after.NorthSouth) > 1e-7
            || Math.Abs(before.Elevation - after.Elevation) > 1e-7 || Math.Abs(before.Angle - after.Angle) > 1e-10)
            throw new InvalidOperationException("El movimiento alteró las coordenadas compartidas. Se cancela la operación.");
    }
}
