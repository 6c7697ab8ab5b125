/*
 * Measures the extent of the family symbol behind each spot-coordinate type. It opens the family,
 * collects points from its geometry, and caches the box in a static dictionary keyed by the
 * document's hash code and the symbol id. CaptureForViews gathers the types placed in plan views
 * and calls Capture once per distinct symbol. PaperBounds and At later read the cache, and At
 * places the box at a coordinate's end point, scaled to the view. Capture must run outside any
 * transaction, and before At, which throws for an unmeasured symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace MelteRio.GeoSite.Services;

public static class CoordinateSymbolGeometry
{
    const BuiltInParameter SymbolParameter=(BuiltInParameter)(-1006436);
    /// <summary>
    /// Cache lasting for the process. The key uses the Document object's hash code, so entries
    /// belong to that document instance; a new measurement overwrites an old one.
    /// </summary>
    static readonly Dictionary<(int doc,long symbol),DocumentationLayout.Box> Bounds=
        new Dictionary<(int,long),DocumentationLayout.Box>();
    /// <summary>
    /// An exact name match wins, then a single unnamed type. A family with no types gets a new type
    /// under the name; any other case throws.
    /// </summary>
    internal static FamilyType SelectFamilyType(Document family,string name)
    {
        var types=family.FamilyManager.Types.Cast<FamilyType>().ToList();
        var selected=types.FirstOrDefault(t=>t.Name==name);
        // A family with a single, unnamed type uses that type.
        if(selected is null && types.Count==1 && string.IsNullOrWhiteSpace(types[0].Name))
            selected=types[0];
        if(selected is null && types.Count==0)
            selected=family.FamilyManager.NewType(name);
        return selected??throw new InvalidOperationException(
            $"No se pudo identificar el tipo {name} dentro de su familia de coordenadas.");
    }
    public static void Capture(Document doc,long? coordinateTypeId=null)
    {
        // EditFamily cannot be called while the document is inside a transaction.
        if(doc.IsModifiable)throw new InvalidOperationException(
            "La geometría del símbolo debe revisarse antes de generar las anotaciones.");
        IEnumerable<DimensionType> scope=new FilteredElementCollector(doc).OfClass(typeof(DimensionType))
            .Cast<DimensionType>().Where(t=>t.StyleType==DimensionStyleType.SpotCoordinate
                && (!coordinateTypeId.HasValue || t.Id.Value==coordinateTypeId.Value));
        // A symbol shared by several types is measured once per call.
        HashSet<long> seen=new HashSet<long>();
        foreach(DimensionType type in scope)
        {
            ElementId? id=type.get_Parameter(
                SymbolParameter)?.AsElementId();
            // Skips types without a valid symbol id, and symbols already measured.
            if(id is null||id.Value<0||doc.GetElement(id) is not FamilySymbol symbol||!seen.Add(id.Value))
                continue;
            Document? edit=null;
            try
            {
                edit=doc.EditFamily(symbol.Family);
                using Transaction tx=new Transaction(edit,"Norvale GeoSite · Medir símbolo");
                tx.Start();
                edit.FamilyManager.CurrentType=SelectFamilyType(edit,symbol.Name);
                edit.Regenerate();
                List<XYZ> points=new List<XYZ>();
                // Points come from non-horizontal curves, filled region edges, and the four
                // corners of instance and image bounding boxes.
                foreach(Element e in new FilteredElementCollector(edit).WhereElementIsNotElementType())
                {
                    if(e is CurveElement curve)
                    {
                        Curve geom=curve.GeometryCurve;
                        // Lines whose end points differ in Y by less than 1e-8 are left out of the
                        // extent.
                        if(geom is Line line && Math.Abs(line.GetEndPoint(0).Y-line.GetEndPoint(1).Y)<.00000001)
                            continue;
                        points.AddRange(geom.Tessellate());
                    }
                    else if(e is FilledRegion region)
                        foreach(CurveLoop loop in region.GetBoundaries())
                            foreach(Curve edge in loop)points.AddRange(edge.Tessellate());
                    else if(e is FamilyInstance instance && instance.get_BoundingBox(null) is BoundingBoxXYZ box)
                        foreach(double x in new[]{box.Min.X,box.Max.X})
                            foreach(double y in new[]{box.Min.Y,box.Max.Y})
                                points.Add(box.Transform.OfPoint(new XYZ(x,y,0)));
                    else if(e is ImageInstance image && image.get_BoundingBox(null) is BoundingBoxXYZ imageBox)
                        foreach(double x in new[]{imageBox.Min.X,imageBox.Max.X})
                            foreach(double y in new[]{imageBox.Min.Y,imageBox.Max.Y})
                                points.Add(imageBox.Transform.OfPoint(new XYZ(x,y,0)));
                }
                // Nothing measurable raises an error, which is handled as described at the catch
                // below.
                if(points.Count==0)throw new InvalidOperationException(
                    $"No se pudo medir la geometría del símbolo {symbol.Name}. Elige otro tipo de coordenadas.");
                DocumentationLayout.Box measured=new DocumentationLayout.Box(
                    points.Min(p=>p.X),points.Min(p=>p.Y),points.Max(p=>p.X),points.Max(p=>p.Y));
                Bounds[(doc.GetHashCode(),id.Value)]=measured;
                GeoSiteLog.Write("COORD_SYMBOL_MEASURED",
                    $"Type={type.Id.Value}; symbol={symbol.Name}; paper bounds={measured.Left:R},{measured.Bottom:R},{measured.Right:R},{measured.Top:R}");
                // A SHA-256 hex digest of the points, rounded to 10 decimals and serialized, gives
                // a fingerprint that does not depend on tiny floating-point noise. It is passed on
                // while the family document is still open.
                string raw=JsonSerializer.Serialize(points.Select(
                    p=>new { X=Math.Round(p.X,10), Y=Math.Round(p.Y,10), Z=Math.Round(p.Z,10) }));
                string hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
                tx.RollBack();
                RoutedCoordinateService.PrepareCustomSymbol(doc,symbol,edit,hash);
            }
            catch(Exception ex) when(coordinateTypeId is null)
            {
                // Failures are logged and skipped only when all types are measured; with a
                // specific type, the exception reaches the caller.
                GeoSiteLog.Write("COORD_SYMBOL_CAPTURE_SKIPPED",type.Name,ex);
            }
            finally{edit?.Close(false);}
        }
    }
    /// <remarks>Measures only the coordinate types used in the given plan views, or the active view.</remarks>
    public static void CaptureForViews(Document doc,IEnumerable<long> viewIds,long? requestedType=null)
    {
        HashSet<long> wanted=new HashSet<long>();
        // A requested type is measured even when no coordinate in the views uses it.
        if(requestedType is > 0)wanted.Add(requestedType.Value);
        List<long> ids=viewIds.Distinct().ToList();
        // An empty view list falls back to the active view, if there is one.
        if(ids.Count==0)
        {
            View? active=doc.ActiveView;
            if(active is not null)ids.Add(active.Id.Value);
        }
        foreach(long id in ids)
        {
            if(doc.GetElement(new ElementId(id)) is not ViewPlan)continue;
            foreach(SpotDimension spot in new FilteredElementCollector(doc,new ElementId(id))
                .OfClass(typeof(SpotDimension)).Cast<SpotDimension>())
                if(spot.SpotDimensionType.StyleType==DimensionStyleType.SpotCoordinate)
                    wanted.Add(spot.GetTypeId().Value);
        }
        HashSet<long> captured=new HashSet<long>();
        int distinct=0;
        foreach(long type in wanted)
        {
            if(doc.GetElement(new ElementId(type)) is not DimensionType dim)continue;
            ElementId? symbol=dim.get_Parameter(SymbolParameter)?.AsElementId();
            // Capture gets a specific type id, so any measurement failure stops the whole refresh.
            if(symbol is not null&&symbol.Value>=0&&captured.Add(symbol.Value))
            {
                Capture(doc,type);
                distinct++;
            }
        }
        GeoSiteLog.Write("COORD_SYMBOL_REFRESH",$"Types={wanted.Count}; distinct symbols refreshed={distinct}");
    }
    /// <returns>Measured symbol bounds, or null when the type has no measured symbol.</returns>
    internal static DocumentationLayout.Box? PaperBounds(Document doc,long typeId)
    {
        ElementId? id=doc.GetElement(new ElementId(typeId)).get_Parameter(
            SymbolParameter)?.AsElementId();
        // Null when the type has no symbol parameter or its symbol was never measured.
        return id is not null&&Bounds.TryGetValue((doc.GetHashCode(),id.Value),out DocumentationLayout.Box b)?b:null;
    }
    /// <remarks>Bounds of the coordinate's symbol placed at the end point, scaled to the view.</remarks>
    public static DocumentationLayout.Box? At(SpotDimension coordinate,DocumentationLayout.Point end,int scale)
    {
        ElementId? symbol=coordinate.SpotDimensionType.get_Parameter(
            SymbolParameter)?.AsElementId();
        if(symbol is null||symbol.Value<0)return null;
        if(!Bounds.TryGetValue((coordinate.Document.GetHashCode(),symbol.Value),out DocumentationLayout.Box local))
            throw new InvalidOperationException(
                "Actualiza el catálogo de GeoSite antes de documentar: falta medir el símbolo seleccionado.");
        // Example: local Left -0.01, end.X 5 and scale 100 give a placed Left of 5 - 1 = 4.
        return new DocumentationLayout.Box(end.X+local.Left*scale,end.Y+local.Bottom*scale,
            end.X+local.Right*scale,end.Y+local.Top*scale);
    }
}
