/*
 * Saves a control point as JSON in one string field of an extensible-storage entity on the project
 * information, and reads it back to find the matching internal position. Save creates the schema
 * under a fixed GUID on first use. InternalPoint only looks it up, so before any save, or when the
 * data is missing, it returns the project base point's position. Otherwise it measures the stored
 * east, north and elevation (in metres) against the base point's current shared position and adds
 * the converted offsets to that position.
 */
using System;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Stores a geographic control point in the project information and maps it back to an internal point,
/// considering the active project rotation. Shared coordinates are never changed.
/// </summary>
public static class GeographicControlService
{
    private static readonly Guid Id = new("8DB6292D-2DCC-4E9F-B915-A882D1E10519");

    /// <summary>
    /// Each access repeats the lookup. After the first Finish the schema is registered, so later
    /// calls return the same schema instead of building a duplicate.
    /// </summary>
    private static Schema DataSchema
    {
        get
        {
            var existing = Schema.Lookup(Id);
            if (existing != null) return existing;
            var builder = new SchemaBuilder(Id);
            builder.SetSchemaName("MelteRioGeoSiteGeographicControl");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Control", typeof(string));
            return builder.Finish();
        }
    }

    internal static void Save(Document doc, double east, double north, double elevation)
    {
        var entity = new Entity(DataSchema);
        entity.Set(DataSchema.GetField("Control"), JsonSerializer.Serialize(new Control(east, north, elevation)));
        // Replaces any earlier entity of this schema, so the project holds at most one control
        // point. Like any Revit model change, this needs an open transaction.
        doc.ProjectInformation.SetEntity(entity);
    }

    public static XYZ InternalPoint(Document doc)
    {
        // Converts internal feet to metres so they can be subtracted from the stored metre values.
        static double M(double value) => UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);
        XYZ fallback = BasePoint.GetProjectBasePoint(doc).Position;
        var schema = Schema.Lookup(Id);
        if (schema == null) return fallback;
        var entity = doc.ProjectInformation.GetEntity(schema);
        if (!entity.IsValid()) return fallback;
        var data = JsonSerializer.Deserialize<Control>(entity.Get<string>(schema.GetField("Control")));
        if (data == null) return fallback;

        // The base point is the reference. For example, a stored East of 1000 m against a current
        // 990 m passes a 10 m east difference to the transform.
        ProjectPosition current = doc.ActiveProjectLocation.GetProjectPosition(fallback);
        XYZ deltaMeters = SharedCoordinateTransform2D.FromDocument(doc).SharedDeltaMetersToInternalVector(
            data.East - M(current.EastWest), data.North - M(current.NorthSouth));
        // Elevation is added separately along Z and converted back to feet. For example, a stored
        // 105 m against a current 100 m adds 5 m, about 16.4 ft.
        return fallback + deltaMeters + XYZ.BasisZ * UnitUtils.ConvertToInternalUnits(
            data.Elevation - M(current.Elevation), UnitTypeId.Meters);
    }

    private sealed record Control(double East, double North, double Elevation);
}
