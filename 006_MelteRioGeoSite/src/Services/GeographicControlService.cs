/*
 * Stores one control point as JSON in extensible storage on the project information element, then
 * maps it back to a point in internal coordinates. Until Save has stored a control, InternalPoint
 * returns the project base point position. InternalPoint reads east, north and elevation as meters
 * in shared coordinates.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace MelteRio.GeoSite.Services;

public static class GeographicControlService
{
    // {8DB6292D-2DCC-4E9F-B915-A882D1E10519}
    private static readonly Guid Id = new("8DB6292D-2DCC-4E9F-B915-A882D1E10519");

    /// <summary>
    /// Reuses the registered schema if there is one, otherwise builds and registers it, so Save
    /// also works on first use.
    /// </summary>
    private static Schema DataSchema
    {
        get
        {
            var schema = Schema.Lookup(Id);
            if (schema != null) return schema;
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
        var data = new Entity(DataSchema);
        data.Set(DataSchema.GetField("Control"), System.Text.Json.JsonSerializer.Serialize(new Control(east, north, elevation)));
        // Setting the entity replaces any control stored earlier under this schema.
        doc.ProjectInformation.SetEntity(data);
    }

    public static XYZ InternalPoint(Document doc)
    {
        double M(double value) => UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);
        var projectBasePoint = BasePoint.GetProjectBasePoint(doc).Position;
        var schema = Schema.Lookup(Id);
        if (schema == null) return projectBasePoint;
        var data = doc.ProjectInformation.GetEntity(schema);
        if (!data.IsValid()) return projectBasePoint;
        var p = System.Text.Json.JsonSerializer.Deserialize<Control>(data.Get<string>(schema.GetField("Control")));
        if (p == null) return projectBasePoint;
        var coordinates = doc.ActiveProjectLocation.GetProjectPosition(projectBasePoint);
        // The offset is the control's shared position minus the base point's shared position,
        // turned into an internal vector. For example, a control east of 1010 m with the base
        // point at 1000 m gives a 10 m delta.
        var sharedDelta = SharedCoordinateTransform2D.FromDocument(doc).SharedDeltaMetersToInternalVector(p.East - M(coordinates.EastWest), p.North - M(coordinates.NorthSouth));
        return projectBasePoint + sharedDelta + XYZ.BasisZ * UnitUtils.ConvertToInternalUnits(p.Elevation - M(coordinates.Elevation), UnitTypeId.Meters);
    }

    private sealed record Control(double East, double North, double Elevation);
}
