/*
 * Reads, creates and reshapes Revit property-line elements through their geometry and dependent
 * model curves. GetBoundary collects bound curves, drops duplicates and chains them end to end
 * into closed loops. Create copies the single property line from a seed project into the open
 * document, and ResizeNative then fits its model curves to the requested lines and arcs.
 * SetBoundary does the same for an existing element. Both work inside a SubTransaction, so a
 * transaction must already be open, and any failure rolls back. The leader helpers return fixed
 * values or do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteRio.GeoSite.Services;

/// <summary>
/// Única zona del complemento donde se concentran las diferencias entre versiones de Revit.
/// Aquí se leen y ajustan los linderos nativos y las líneas directrices de las etiquetas.
/// </summary>
internal static class RevitCompatibility
{
    internal const string Year = "2026";
    /// <summary>
    /// Duplicates share a key built from rounded endpoints in ordinal order plus the midpoint, so a
    /// segment from (0,0,0) to (1,0,0) and its reverse give the same key and only one is kept. Each
    /// loop starts from the first remaining curve and repeatedly takes any curve touching the
    /// current end within 1e-6, reversing it when its end rather than its start touches. It stops
    /// once the chain returns to its start, and a gap throws.
    /// </summary>
    internal static IList<CurveLoop> GetBoundary(this PropertyLine line) { var curves=ReadCurves(((Element)line).get_Geometry(new Options { IncludeNonVisibleObjects=true })).GroupBy(c=>Key(c)).Select(g=>g.First()).ToList(); if(curves.Count==0) throw new InvalidOperationException("No se pudo leer la geometría nativa del lindero."); var loops=new List<CurveLoop>(); while(curves.Count>0){var loop=new List<Curve>{curves[0]}; curves.RemoveAt(0);var start=loop[0].GetEndPoint(0);var end=loop[0].GetEndPoint(1); while(end.DistanceTo(start)>1e-6){int i=curves.FindIndex(c=>c.GetEndPoint(0).DistanceTo(end)<1e-6||c.GetEndPoint(1).DistanceTo(end)<1e-6); if(i<0) throw new InvalidOperationException("El lindero nativo contiene un contorno abierto o discontinuo."); var c=curves[i]; curves.RemoveAt(i); if(c.GetEndPoint(0).DistanceTo(end)>1e-6) c=c.CreateReversed(); loop.Add(c); end=c.GetEndPoint(1);} loops.Add(CurveLoop.Create(loop));} return loops; static string Key(Curve c){string P(XYZ p)=> $"{Math.Round(p.X,7):R},{Math.Round(p.Y,7):R},{Math.Round(p.Z,7):R}"; var a=P(c.GetEndPoint(0)); var b=P(c.GetEndPoint(1)); if(string.CompareOrdinal(a,b)>=0) return b+";"+P(c.Evaluate(.5,true))+";"+a; return a+";"+P(c.Evaluate(.5,true))+";"+b;} }
    /// <summary>
    /// Walks geometry recursively into instance geometry and yields only bound curves, so unbounded
    /// curves are skipped.
    /// </summary>
    static IEnumerable<Curve> ReadCurves(GeometryElement geometry){ if(geometry==null)yield break; foreach(GeometryObject o in geometry){ if(o is Curve c&&c.IsBound)yield return c; else if(o is GeometryInstance gi)foreach(Curve ic in ReadCurves(gi.GetInstanceGeometry()))yield return ic;}}
    /// <summary>
    /// Reads the one double parameter whose data type is area. SingleOrDefault throws if several
    /// match, and a missing or unset value throws as well.
    /// </summary>
    internal static double NativeArea(PropertyLine line) { var areaParameter=((Element)line).Parameters.Cast<Parameter>().SingleOrDefault(p=>p.StorageType==StorageType.Double&&p.Definition.GetDataType()==SpecTypeId.Area); if(areaParameter==null||areaParameter.StorageType!=StorageType.Double||!areaParameter.HasValue)throw new InvalidOperationException("Revit no devolvió el área nativa del lindero."); return areaParameter.AsDouble(); }
    internal static ICollection<ElementId> NativeElementIds(ICollection<ElementId> ids)=>ids;
    internal static bool HasBearingField(Document family,Guid id)=>SharedParameterElement.Lookup(family,id)!=null;
    /// <summary>
    /// These report no free leader start and treat the tag head as the leader start. SetLeaderStart
    /// has no effect, and TrySetLeaderStart always reports false.
    /// </summary>
    internal static bool FreeLeaderStart(IndependentTag tag)=>false;
    internal static XYZ LeaderStart(IndependentTag tag,Reference reference)=>tag.TagHeadPosition;
    internal static void SetLeaderStart(IndependentTag tag,Reference reference,XYZ position){}
    internal static bool TrySetLeaderStart(IndependentTag tag,Reference reference,XYZ position)=>false;


    /// <summary>
    /// An empty list is invalid, and every loop must be closed and planar.
    /// </summary>
    internal static bool IsValidBoundary(IList<CurveLoop> loops)=>loops.Count>0 && loops.All(l=>!l.IsOpen()&&l.HasPlane());
    /// <summary>
    /// The copy is translated by the Z of the first requested curve, so the seed element lands at
    /// the boundary's elevation. Destination types win on name clashes. The seed document is closed
    /// without saving even when copying fails.
    /// </summary>
    internal static PropertyLine Create(Document doc,IList<CurveLoop> loops){ if(!doc.IsModifiable) throw new InvalidOperationException("La creación del lindero requiere una transacción de GeoSite."); var wanted=CheckedCurves(loops); string seed=Path.Combine(Path.GetDirectoryName(typeof(RevitCompatibility).Assembly.Location)!,"Assets","3DS_BoundarySeed_Revit2026.rvt"); if(!File.Exists(seed))throw new InvalidOperationException("Falta el recurso nativo de linderos para Revit 2026. Reinstala el paquete completo de GeoSite."); using var tx=new SubTransaction(doc); tx.Start(); Document? src=null; try{src=doc.Application.OpenDocumentFile(seed); var sources=new FilteredElementCollector(src).OfClass(typeof(PropertyLine)).Cast<PropertyLine>().ToList(); if(sources.Count!=1)throw new InvalidOperationException("El recurso nativo de linderos no es válido."); var opts=new CopyPasteOptions(); opts.SetDuplicateTypeNamesHandler(new KeepTypes()); var levelElevation=wanted[0].GetEndPoint(0).Z; var created=ElementTransformUtils.CopyElements(src,new[]{((Element)sources[0]).Id},doc,Transform.CreateTranslation(new XYZ(0,0,levelElevation)),opts).Select(doc.GetElement).OfType<PropertyLine>().Single(); ResizeNative(created,wanted); tx.Commit(); return created;}catch{if(tx.GetStatus()==TransactionStatus.Started)tx.RollBack();throw;}finally{src?.Close(false);}}
    internal static void SetBoundary(this PropertyLine line,IList<CurveLoop> loops){using var tx=new SubTransaction(((Element)line).Document);tx.Start();try{ResizeNative(line,CheckedCurves(loops));tx.Commit();}catch{if(tx.GetStatus()==TransactionStatus.Started)tx.RollBack();throw;}}
    static List<Curve> CheckedCurves(IList<CurveLoop> loops)
    {
        // Validation runs before anything is changed, so a rejected contour leaves the document
        // untouched.
        if(!RevitCompatibility.IsValidBoundary(loops))throw new InvalidOperationException("El contorno del lindero debe estar cerrado y ser plano.");
        // The loops are flattened into one list, which needs at least three curves, each a line or
        // an arc.
        var wanted=loops.SelectMany(l=>l).ToList(); if(wanted.Count<3||wanted.Any(c=>c is not Line&&c is not Arc))throw new InvalidOperationException("El lindero debe contener líneas o arcos válidos.");
        // Each curve is sampled at its start, middle and end, and every sample must lie within
        // 1e-6 of the first curve's start elevation.
        var z=wanted[0].GetEndPoint(0).Z; if(wanted.Any(c=>new[]{0,.5,1}.Any(t=>Math.Abs(c.Evaluate(t,true).Z-z)>1e-6))) throw new InvalidOperationException("Los vértices del lindero deben compartir una elevación."); return wanted;
    }
    static void ResizeNative(PropertyLine line,List<Curve> wanted)
    {
        var doc=((Element)line).Document;
        var local=line.GetDependentElements(null).Select(doc.GetElement).OfType<ModelCurve>().ToList();
        var assignments=new List<(ModelCurve Model,Curve Geometry)>();
        // Lines are matched first, then arcs, and the nth needed curve goes to the nth existing
        // model curve of the same kind. For example, a seed with four straight segments cannot
        // take a five-segment contour, and it throws before any deletion.
        foreach(var arc in new[]{false,true}) { var available=local.Where(c=>(c.GeometryCurve is Arc)==arc).ToList(); var needed=wanted.Where(c=>(c is Arc)==arc).ToList(); if(needed.Count>available.Count) throw new InvalidOperationException($"Este contorno supera la capacidad de {(arc?"arcos":"segmentos rectos")} del recurso nativo disponible. Se conservó el proyecto sin cambios."); assignments.AddRange(needed.Select((curve,i)=>(available[i],curve)));}
        var retained=new HashSet<ElementId>(assignments.Select(x=>x.Model.Id));
        // Model curves left without an assignment are removed so that the boundary holds only the
        // requested curves.
        foreach(var x in local.Where(c=>!retained.Contains(c.Id))) doc.Delete(x.Id);
        foreach(var x in assignments) x.Model.SetGeometryCurve(x.Geometry,true);
        doc.Regenerate();
        // Regeneration can invalidate the element. This check, and the geometry and area checks
        // after it, throw so the caller's catch rolls the subtransaction back.
        if(!line.IsValidObject)throw new InvalidOperationException("Revit rechazó el contorno nativo; la operación se deshizo.");
        var actual=line.GetBoundary().SelectMany(l=>l).ToList();
        // The counts must match, and each requested curve must have a counterpart in the
        // regenerated boundary.
        if(actual.Count!=wanted.Count||wanted.Any(w=>!actual.Any(a=>RevitCompatibility.SameCurve(w,a))))throw new InvalidOperationException("La geometría nativa no coincide con el contorno solicitado; la operación se deshizo.");
        if(!double.IsFinite(NativeArea(line))||NativeArea(line)<=0)throw new InvalidOperationException("Revit no confirmó un área válida para el lindero.");
    }
    /// <summary>
    /// Curves match when they share a runtime type, their endpoints agree in either direction
    /// within 1e-6, and their midpoints agree.
    /// </summary>
    static bool SameCurve(Curve a,Curve b){ if(a.GetType()!=b.GetType())return false; var direct=a.GetEndPoint(0).DistanceTo(b.GetEndPoint(0))<1e-6&&a.GetEndPoint(1).DistanceTo(b.GetEndPoint(1))<1e-6; var reversed=a.GetEndPoint(0).DistanceTo(b.GetEndPoint(1))<1e-6&&a.GetEndPoint(1).DistanceTo(b.GetEndPoint(0))<1e-6; return (direct||reversed)&&a.Evaluate(.5,true).DistanceTo(b.Evaluate(.5,true))<1e-6;}
    /// <summary>
    /// Tells the copy to reuse the destination's existing types when names clash.
    /// </summary>
    sealed class KeepTypes:IDuplicateTypeNamesHandler{public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)=>DuplicateTypeAction.UseDestinationTypes;}
}
