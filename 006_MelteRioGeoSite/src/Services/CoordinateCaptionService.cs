/*
 * Keeps a small JSON record on Revit elements through extensible storage and uses it to recognise
 * captions and find or delete a coordinate's caption note. Point names live in a parameter on the
 * spot coordinate, and CoordinateText builds the reported text from the shared position.
 * FitNativeBlock moves each adjusted coordinate onto its own duplicated type and shifts that
 * type's offsets. Methods that change elements need an open transaction from the caller.
 */
using System;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace MelteRio.GeoSite.Services;

public static class CoordinateCaptionService
{
    static readonly Guid Id=new Guid("BA065429-2AD4-4E5D-88A0-F9ED156A0690");
    static Schema DataSchema
    {
        // Returns the registered schema, or builds one with public access and a single string
        // field, Data, that holds the serialized record.
        get{
            Schema? schema=Schema.Lookup(Id);
            if(schema is not null)return schema;
            SchemaBuilder? builder=new SchemaBuilder(Id);
            builder.SetSchemaName("MelteRioGeoSiteCoordinateCaption");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Data",typeof(string));
            return builder.Finish();
        }
    }
    /// <summary>
    /// Only looks the schema up and never creates it, so it returns null when no schema is
    /// registered or the element has no valid entity.
    /// </summary>
    static Data? Read(Element e)
    {
        Schema? schema=Schema.Lookup(Id);
        if(schema is null)return null;
        Entity? entity=e.GetEntity(schema);
        return entity.IsValid()?JsonSerializer.Deserialize<Data>(entity.Get<string>(schema.GetField("Data"))):null;
    }
    static void Write(Element e,Data data)
    {
        Schema schema=DataSchema;
        Entity entity=new Entity(schema);
        entity.Set(schema.GetField("Data"),JsonSerializer.Serialize(data));
        e.SetEntity(entity);
    }
    /// <summary>
    /// True only when the stored Role is "point-row"; an element with no record gives false.
    /// </summary>
    public static bool IsCaption(Element e)=>Read(e)?.Role=="point-row";
    /// <summary>The spot-coordinate type the documentation uses for the chosen type id.</summary>
    public static DimensionType PrepareType(Document doc,long typeId)=>
        doc.GetElement(new ElementId(typeId)) is DimensionType{StyleType:DimensionStyleType.SpotCoordinate} type
            ? type : throw new InvalidOperationException("El tipo de coordenadas no es una coordenada puntual.");
    /// <summary>The text a coordinate reports beside its own values: the point's name, or the request's format
    /// with the name ({0}) and the shared easting ({1}) and northing ({2}) in metres.</summary>
    public static string CoordinateText(string name,XYZ point,string format)
    {
        // A null or empty format returns the bare name without needing a document.
        if(string.IsNullOrEmpty(format))return name;
        Document doc=GeoSiteSession.Document??throw new InvalidOperationException("Abre un proyecto de Revit antes de documentar.");
        // The position comes from the active project location and is converted from internal units
        // to metres; the invariant culture keeps '.' as the decimal separator.
        ProjectPosition p=doc.ActiveProjectLocation.GetProjectPosition(point);
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,format,name,
            UnitUtils.ConvertFromInternalUnits(p.EastWest,UnitTypeId.Meters),UnitUtils.ConvertFromInternalUnits(p.NorthSouth,UnitTypeId.Meters));
    }
    public static string Prefix(SpotDimension spot)
    {
        return spot.get_Parameter((BuiltInParameter)(-1006482))?.AsString()??"";
    }
    /// <summary>
    /// Example: " P1 – " trims to "P1 –", loses trailing dashes to give "P1 ", and trims again to
    /// "P1".
    /// </summary>
    public static string Label(string prefix)=>prefix.Trim().TrimEnd('-','–','—').Trim();
    /// <remarks>Stores the point name on the coordinate and removes any separate caption note.</remarks>
    public static void SetPoint(SpotDimension spot,string prefix)
    {
        Parameter point=spot.get_Parameter((BuiltInParameter)(-1006482))
            ?? throw new InvalidOperationException("El tipo de coordenadas no permite separar el nombre del punto.");
        if(point.IsReadOnly)throw new InvalidOperationException(
            "El tipo de coordenadas no permite separar el nombre del punto.");
        string value=prefix.Trim();
        if(point.AsString()!=value)point.Set(value);
        TextNote? stale=Caption(spot);
        if(stale is not null)spot.Document.Delete(stale.Id);
        // An existing record is replaced with Role "coordinate" and no note or owner, so later
        // Caption calls return null.
        if(Read(spot)is not null)Write(spot,new Data("coordinate",value));
    }
    public static TextNote? Caption(SpotDimension spot)
    {
        string? id=Read(spot)?.Note;
        // The note's UniqueId comes from the coordinate's record, and the note counts only if it
        // is a TextNote whose own record names this coordinate as Owner.
        return id is not null&&spot.Document.GetElement(id) is TextNote t&&Read(t)?.Owner==spot.UniqueId?t:null;
    }
    /// <returns>True when the native component was repositioned and must be remeasured.</returns>
    public static bool FitNativeBlock(SpotDimension spot,View view,DocumentationLayout.Box text,
        DocumentationLayout.Box symbol,DocumentationLayout.Point end,double horizontalSign)
    {
        // Paper millimetres converted to model length at the view scale.
        double Mm(double value)=>UnitUtils.ConvertToInternalUnits(value,
            UnitTypeId.Millimeters)*view.Scale;
        // Horizontal shift that puts the text 1 mm of paper past the symbol on the side given by
        // horizontalSign. At scale 100, Mm(1.0) is about 0.328 ft, so symbol.Right 2 and text.Left
        // 1.8 give about 0.528.
        double desired=horizontalSign>0
            ? symbol.Right+Mm(1.0)-text.Left
            : text.Right-symbol.Left+Mm(1.0);
        double vertical=end.Y+Mm(0.3)-text.Bottom;
        // When both shifts are within 0.02 mm of paper, nothing changes and the caller need not
        // remeasure.
        if(desired<=Mm(0.02)&&Math.Abs(vertical)<=Mm(0.02))return false;
        // Break distance belongs to the dimension type, so each adjusted coordinate gets
        // its own duplicated type.
        Autodesk.Revit.DB.DimensionType source=spot.SpotDimensionType;
        // The name is the base before the first "__", then "__" and the element id, so "Spot__512"
        // on element 900 becomes "Spot__900". A coordinate already on its own type is not
        // duplicated again.
        string name=source.Name.Split("__",StringSplitOptions.None)[0]+"__"+spot.Id.Value;
        if(!source.Name.EndsWith("__"+spot.Id.Value,StringComparison.Ordinal))
        {
            source=(DimensionType)source.Duplicate(name);
            spot.ChangeTypeId(source.Id);
        }
        // Only a positive shift beyond tolerance is added, divided back to paper length by the
        // scale, so repeated calls accumulate.
        if(desired>Mm(0.02))
        {
            BuiltInParameter breakParameter=(BuiltInParameter)(-1006439);
            Parameter parameter=source.get_Parameter(breakParameter);
            parameter.Set(parameter.AsDouble()+(desired/view.Scale));
        }
        Parameter vp=source.get_Parameter((BuiltInParameter)(-1006462));
        vp.Set(Math.Max(0,vp.AsDouble()+(vertical/view.Scale)));
        spot.Document.Regenerate();
        return true;
    }
    public static void Mark(SpotDimension spot,PropertyLine boundary)
    {
    }
    public static void DeleteWithCaption(Document doc,ElementId id)
    {
        // The caption is found through the coordinate's record, so it is deleted before the
        // coordinate.
        if(doc.GetElement(id) is SpotDimension spot&&Caption(spot) is {Id:{} cid})doc.Delete(cid);
        doc.Delete(id);
    }
    sealed record Data(string Role,string Point,string? Note=null,string? Owner=null);
}
