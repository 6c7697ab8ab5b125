/*
 * Links a family instance to a property line by storing the line's UniqueId in Revit extensible
 * storage on that instance, and reads the link back. Track creates the schema under the fixed GUID
 * if it is not yet loaded. Boundary returns null when no such schema is loaded or the instance
 * carries no valid entity.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace MelteRio.GeoSite.Services;

internal static class NorthSymbolTracking
{
    private static readonly System.Guid Id = new("5F4B10B1-903E-4882-AE9D-0E7F9C080519");
    internal static void Track(FamilyInstance symbol, PropertyLine line)
    {
        var schema = Schema.Lookup(Id);
        if (schema is null)
        {
            var b = new SchemaBuilder(Id);
            b.SetSchemaName("MelteRioGeoSiteNorthTracking"); b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public); b.AddSimpleField("Boundary", typeof(string)); schema = b.Finish();
        }
        // Setting a new entity replaces any earlier one for this schema, so each symbol holds one
        // boundary link.
        var entity = new Entity(schema); entity.Set(schema.GetField("Boundary"), line.UniqueId); symbol.SetEntity(entity);
    }
    internal static string? Boundary(FamilyInstance symbol)
    {
        var schema = Schema.Lookup(Id); if (schema is null) return null;
        var entity = symbol.GetEntity(schema); return entity.IsValid() ? entity.Get<string>(schema.GetField("Boundary")) : null;
    }
}
