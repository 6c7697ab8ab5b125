/*
 * Draws survey construction tables into drafting views as text notes, detail lines and filled
 * regions, one table per property line. Generate works inside a single sub-transaction: it picks
 * or creates the stamped views for each line, calls Describe to pair traverse points with native
 * boundary curves, deletes the view's previously stamped elements, sizes columns, splits rows into
 * blocks and hands each block to Draw. Each table view and each generated element carries a JSON
 * Stamp in extensible storage. ReadViews uses that stamp to find table views, Generate uses it to
 * find stale items, and Validate uses it to tell generated items from manual ones. The style is
 * kept as JSON on the view and written back with its final column widths. Validate runs after
 * regeneration and before Commit, so it throws on overflowing text or overlap with manual items
 * and the update is not committed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Text.Json;
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;
public static class ConstructionTableService{
 /// <summary>
 /// Identifies the extensible-storage schema that holds each element's Stamp; the view style lives
 /// under a second GUID, so one view can carry both entities.
 /// </summary>
 private static readonly Guid Guid=new("0C6B6B2A-5EBB-4724-89AB-83693D14D957");
 private static readonly Guid StyleId=new("BF02999B-2BB1-46B1-A6BC-7C7FA75D6114");
 /// <summary>
 /// Looked up on every access and built on first use with a single string field, Data, that holds
 /// the serialized Stamp; Read and Mark both go through it, so even reading registers the schema.
 /// </summary>
 private static Schema Schema{get{var s=Schema.Lookup(Guid);if(s!=null)return s;var b=new SchemaBuilder(Guid);b.SetSchemaName("MelteRioGeoSiteConstructionTable");b.SetReadAccessLevel(AccessLevel.Public);b.SetWriteAccessLevel(AccessLevel.Public);b.AddSimpleField("Data",typeof(string));return b.Finish();}}
 private static Schema StyleSchema{get{var s=Schema.Lookup(StyleId);if(s!=null)return s;var b=new SchemaBuilder(StyleId);b.SetSchemaName("MelteRioGeoSiteConstructionStyle");b.SetReadAccessLevel(AccessLevel.Public);b.SetWriteAccessLevel(AccessLevel.Public);b.AddSimpleField("Json",typeof(string));return b.Finish();}}
 /// <summary>
 /// Uses Lookup rather than StyleSchema, so reading never registers the schema; an unregistered
 /// schema, a view without the entity, or JSON that deserializes to null all yield a default style.
 /// </summary>
 public static ConstructionTableStyle ReadStyle(View view){var s=Schema.Lookup(StyleId);if(s==null)return new();var e=view.GetEntity(s);return e.IsValid()?JsonSerializer.Deserialize<ConstructionTableStyle>(e.Get<string>(s.GetField("Json")))??new():new();}
 /// <summary>
 /// Setting the entity replaces any earlier style entity on the view, so the stored style is the
 /// one last drawn.
 /// </summary>
 private static void SaveStyle(View view,ConstructionTableStyle style){var s=StyleSchema;var e=new Entity(s);e.Set(s.GetField("Json"),JsonSerializer.Serialize(style));view.SetEntity(e);}
 /// <summary>
 /// Returns null for elements with no stamp; callers use that null to treat an element as manual.
 /// </summary>
 private static Stamp? Read(Element e){var d=e.GetEntity(Schema);return d.IsValid()?JsonSerializer.Deserialize<Stamp>(d.Get<string>(Schema.GetField("Data"))):null;}
 private static void Mark(Element e,Stamp stamp){var d=new Entity(Schema);d.Set(Schema.GetField("Data"),JsonSerializer.Serialize(stamp));e.SetEntity(d);}
 /// <summary>
 /// M turns Revit internal feet into metres; Mm turns millimetres into internal units, and because
 /// table views use scale 1 those millimetres are printed size.
 /// </summary>
 private static double M(double feet)=>UnitUtils.ConvertFromInternalUnits(feet,UnitTypeId.Meters);
 private static double Mm(double mm)=>UnitUtils.ConvertToInternalUnits(mm,UnitTypeId.Millimeters);
 /// <summary>
 /// Fixed three decimals in invariant culture, so 12.3456 prints as 12.346 with a point whatever
 /// the user's locale.
 /// </summary>
 private static string Number(double value)=>value.ToString("F3",System.Globalization.CultureInfo.InvariantCulture);
 /// <summary>
 /// Builds the table data for one property line by pairing every consecutive pair of stored
 /// traverse points with exactly one native boundary curve, so the printed numbering and the real
 /// geometry must agree.
 /// </summary>
 public static Table Describe(PropertyLine line,string label="")
 {
  var traverse=ProjectCatalogService.ReadTraverse(line);
  var points=traverse.Points;
  // Converts an internal model point to the project's east/north position in metres through the
  // active project location, the same frame as the traverse points it is compared with.
  SurveyPoint Station(XYZ p)
  {
   var position=line.Document.ActiveProjectLocation.GetProjectPosition(p);
   return new SurveyPoint{EastingMeters=M(position.EastWest),NorthingMeters=M(position.NorthSouth)};
  }
  // Only a single loop made of lines and circular arcs is accepted; a second loop or any other
  // curve type aborts.
  var boundary=RevitCompatibility.GetBoundary(line);
  if(boundary.Count!=1||boundary[0].Any(c=>c is not Line&&c is not Arc))
   throw new InvalidOperationException("El cuadro admite un contorno único de rectas y arcos circulares.");
  var curves=boundary[0].ToList();
  var rows=new List<Row>();
  var used=new HashSet<int>();
  // The modulo closes the ring: with four points the pairs are P1-P2, P2-P3, P3-P4 and P4-P1.
  for(int i=0;i<points.Count;i++)
  {
   var a=points[i];var b=points[(i+1)%points.Count];
   // A curve matches when its two ends coincide with the two points in either direction; curves
   // already claimed are excluded, so a repeated side cannot reuse one.
   var matches=curves.Select((c,j)=>(Curve:c,Index:j,Start:Station(c.GetEndPoint(0)),End:Station(c.GetEndPoint(1)))).Where(c=>!used.Contains(c.Index)&&((Same(a,c.Start)&&Same(b,c.End))||(Same(a,c.End)&&Same(b,c.Start)))).ToList();
   // Zero matches means numbering and geometry disagree and two or more means the pairing is
   // ambiguous; both abort rather than pick one.
   if(matches.Count!=1)throw new InvalidOperationException($"Lindero {line.Id.Value}: no se pudo contrastar P{a.Number}-P{b.Number} con un único tramo nativo.");
   var match=matches.Single();used.Add(match.Index);var curve=match.Curve;
   double radius=curve is Arc az?M(az.Radius):0;
   // Sweep in degrees from length over radius, both in feet so the units cancel; an arc 15.708 ft
   // long with radius 10 ft gives 1.5708 rad, about 90°.
   double sweep=curve is Arc arc?arc.Length/arc.Radius*180/Math.PI:0;
   // A stored source measurement for this directed side supplies the bearing and distance text;
   // without one the bearing is computed from the point deltas.
   var source=SurveySourceMeasurements.Matching(a,b);
   // Distance is the curve length, so arcs report arc length, while Chord keeps the straight
   // point-to-point distance; the arc center is given in the same east/north frame.
   rows.Add(new(a.DisplayId,a.DisplayId+"-"+b.DisplayId,M(curve.Length),source?.Bearing??SurveyBearing.FromDelta(b.EastingMeters-a.EastingMeters,b.NorthingMeters-a.NorthingMeters),a.EastingMeters,a.NorthingMeters,curve is Arc,radius,sweep,false,
    source?.Distance,
    SurveyMath.DistanceMeters(a,b),
    curve is Arc arcPoint?Station(arcPoint.Center)?.EastingMeters:null,
    curve is Arc arcNorth?Station(arcNorth.Center)?.NorthingMeters:null));
  }
  // Every native curve must have been paired; a boundary with more curves than numbered sides
  // aborts.
  if(used.Count!=curves.Count)throw new InvalidOperationException("La numeración no abarca todos los tramos del lindero.");
  // Rows are built per outgoing side, then shifted so each side is listed against the vertex it
  // arrives at.
  rows=ArrivalRows(rows);
  // A blank label becomes LINDERO plus the element id; the perimeter sums curve lengths, so it
  // follows the geometry rather than any source distances.
  return new(
   line.Id.Value,
   string.IsNullOrWhiteSpace(label)?$"LINDERO {line.Id.Value}":label.Trim(),
   UnitUtils.ConvertFromInternalUnits(RevitCompatibility.NativeArea(line),UnitTypeId.SquareMeters),
   curves.Sum(c=>M(c.Length)),rows,traverse.NumberingEvidence);
 }
 /// <summary>
 /// Table views are non-template drafting views stamped with role polygon-view; the boundary
 /// UniqueId stored in that stamp links each view to its line.
 /// </summary>
 public static List<ConstructionViewOption> ReadViews(Document doc)=>new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>().Where(v=>!v.IsTemplate&&Read(v)?.Role=="polygon-view").OrderBy(v=>v.Name,StringComparer.OrdinalIgnoreCase).Select(v=>new ConstructionViewOption{ViewId=v.Id.Value,BoundaryUniqueId=Read(v)!.Boundary,Label=v.Name}).ToList();
 /// <summary>
 /// Creates or regenerates tables for the requested lines and returns counts; it needs an open
 /// transaction, and all of its changes sit in one sub-transaction.
 /// </summary>
 public static Report Generate(Document doc,GeoSiteRequest request)
 {
  if(!doc.IsModifiable)throw new InvalidOperationException("El cuadro requiere una operación activa en Revit.");
  // Duplicate ids are dropped; an id that no longer resolves to a property line aborts the whole
  // request.
  var lines=request.ExistingLineIds.Distinct().Select(id=>doc.GetElement(new ElementId(id)) as PropertyLine
   ??throw new InvalidOperationException("El polígono ya no existe. Pulsa LEER POLÍGONOS y vuelve a seleccionarlo.")).ToList();
  if(lines.Count==0)throw new InvalidOperationException("Selecciona un polígono del proyecto.");
  bool regenerate=request.Type==GeoSiteRequestType.RegenerateConstructionTables;
  // A specific target view is accepted only when regenerating exactly one polygon.
  if(request.TableViewId!=0&&(!regenerate||lines.Count!=1))throw new InvalidOperationException("Selecciona un solo polígono para regenerar una vista concreta.");
  using(var sub=new SubTransaction(doc))
  {
   sub.Start();
   var existing=ReadViews(doc);
   // tables counts new views, existingTables counts views reused without redrawing, and
   // missingTables counts regenerate requests with no view; viewIds holds drawn views, while
   // reusableViewIds also holds skipped existing ones.
   var viewIds=new List<long>();var reusableViewIds=new List<long>();var tables=0;var regeneratedTables=0;var existingTables=0;var missingTables=0;var rowTotal=0;var curveTotal=0;
   foreach(var line in lines)
   {
    var targets=existing.Where(v=>v.BoundaryUniqueId==line.UniqueId).ToList();
    if(regenerate)
    {
     if(request.TableViewId!=0)
     {
      // Narrows the targets to the chosen view, which must still belong to this line.
      targets=targets.Where(v=>v.ViewId==request.TableViewId).ToList();
      if(targets.Count!=1)throw new InvalidOperationException("La vista elegida ya no existe o pertenece a otro polígono. Vuelve a leer los polígonos.");
     }
     // Regenerating a line that has no table view is counted and skipped; no view is created.
     if(targets.Count==0){missingTables++;continue;}
    }
    else if(targets.Count>0&&!request.CreateAdditionalTableView){existingTables++;reusableViewIds.Add(targets[0].ViewId);continue;}
    else
    {
     // The request's label applies only when a single line is processed; with several lines, each
     // view falls back to a saved title label.
     var created=NewView(doc,line,lines.Count==1?request.TableSiteLabel:"");
     targets=new List<ConstructionViewOption>{new(){ViewId=created.Id.Value,BoundaryUniqueId=line.UniqueId}};
     tables++;
    }
    // The requested survey is saved on its polygon before its table is drawn;
    // the later read-back therefore exposes the accepted independent input.
    if(lines.Count==1&&request.Points.Count>=3)
    {
     var sourcePoints=ProjectCatalogService.ReadTraverse(line).Points;
     // Association happens only when the request's points can be tied to the stored traverse;
     // otherwise the stored survey stays as it is and drawing continues.
     if(SurveySourceMeasurements.CanAssociate(sourcePoints,request.Points))
     {
      SurveySourceMeasurements.Restore(sourcePoints,request.Points);
      ProjectCatalogService.SaveSource(line,sourcePoints);
      BearingLabelService.Synchronize(doc,line);
      GeoSiteLog.Write("CONSTRUCTION_SOURCE_ASSOCIATED","Boundary="+line.UniqueId+"; exact vertex IDs, coordinates and directed edges; geometry unchanged.");
     }
    }
    foreach(var target in targets)
    {
     // View ids come from stamped drafting views or from the view just created, so the cast to
     // ViewDrafting holds.
     var view=(ViewDrafting)doc.GetElement(new ElementId(target.ViewId));
     var current=Read(view);
     // Label precedence is a non-blank request label for a single line, then the label in the
     // view's stamp, then the label of a title note already stamped for this line.
     var storedLabel=lines.Count==1&&!string.IsNullOrWhiteSpace(request.TableSiteLabel)?request.TableSiteLabel.Trim():current!.Label;
     if(string.IsNullOrWhiteSpace(storedLabel))storedLabel=SavedLabel(doc,line);
     var table=Describe(line,storedLabel);
     // Only stamped elements are collected; these are the generated items that will be replaced.
     var existingElements=new FilteredElementCollector(doc,view.Id).WhereElementIsNotElementType().Select(e=>(Element:e,Stamp:Read(e))).Where(e=>e.Stamp!=null).ToList();
     // Refuses to touch a view that holds another polygon's items.
     if(existingElements.Any(e=>e.Stamp!.Boundary!=line.UniqueId))throw new InvalidOperationException("La vista contiene cuadros de otros polígonos. No se modificó.");
     var previousStyle=ReadStyle(view);
     // Works on a copy, so neither the request nor the stored style changes before Validate
     // passes.
     var style=(request.TableStyle??previousStyle).Copy();style.Uniformize();style.Validate();
     // The table's top-left corner in millimetres; a fresh view starts at 0,0.
     double origenX=0,origenY=0;
     var oldTitle=existingElements.FirstOrDefault(e=>e.Stamp!.Role=="title");
     if(oldTitle.Element is TextNote old)
     {
      // Recovers the old left edge from the old title, which was centered and whose stamped width
      // is total minus twice the padding. Example: center 100 mm, stamped width 96 and padding 2
      // give total 100 and x 50. Without a saved style, a padding of 2 is assumed.
      origenX=M(old.Coord.X)*1000-(oldTitle.Stamp!.Width+(view.GetEntity(StyleSchema).IsValid()?2*previousStyle.Padding:2))/2;
      // The title center sat half the title height below the top edge, so that half is added back.
      origenY=M(old.Coord.Y)*1000+previousStyle.TitleHeight/2;
     }
     // Deletion follows the position read, so a regenerated table stays where it was.
     if(existingElements.Count>0)doc.Delete(existingElements.Select(e=>e.Element.Id).ToList());
     // Scale 1 keeps every millimetre coordinate at printed size.
     view.Scale=1;
     var layout=new ConstructionTraverseLayout(table.Rows.Any(row=>row.IsArc));
     var types=Types(doc,style);
     // Automatic widths are measured from probe text; otherwise the stored widths are used as
     // given.
     double[] widths=style.AutoWidth?MeasureColumns(doc,view,table,layout,types.Item2,types.Item3,style):style.Widths.ToArray();
     if(style.AutoWidth)
     {
      // A throwaway note measures the title; when the columns are narrower than it, every width
      // scales up proportionally. Example: columns summing 80 mm under a 100 mm title are each
      // multiplied by 1.25.
      var titleProbe=TextNote.Create(doc,view.Id,XYZ.Zero,style.TextAt("title",layout.Title),new TextNoteOptions(CellType(doc,style,"title","title",types.Item1)));
      doc.Regenerate();
      double titleWidth=UnitUtils.ConvertFromInternalUnits(titleProbe.Width,UnitTypeId.Millimeters)+2*style.Padding;
      doc.Delete(titleProbe.Id);
      if(widths.Sum()<titleWidth){double ratio=titleWidth/widths.Sum();widths=widths.Select(w=>w*ratio).ToArray();}
     }
     // Equal columns sets all nine widths to the widest one.
     if(style.EqualColumns)widths=Enumerable.Repeat(widths.Max(),9).ToArray();
     var blocks=ConstructionTableSplit.Plan(table,style);
     double blockTop=origenY;
     // Blocks stack downward; each repeats the title and both header rows, and only the last one
     // gets the footer.
     for(int b=0;b<blocks.Count;b++)
     {
      var block=blocks[b];
      Draw(doc,view,table,line.UniqueId,origenX,blockTop,widths,types,style,layout,block.FirstRow,block.RowCount,b==blocks.Count-1);
      // A block's height is the title plus two header rows plus each row's height times its band
      // count, followed by the split gap before the next block.
      blockTop-=style.TitleHeight+2*style.HeaderRowHeight+Enumerable.Range(block.FirstRow,block.RowCount).Sum(r=>style.HeightAt(r)*ConstructionTraverseLayout.BandCount(table.Rows[r]))+style.SplitGap;
     }
     GeoSiteLog.Write("CONSTRUCTION_TABLE_SPLIT",JsonSerializer.Serialize(new{ViewId=view.Id.Value,Blocks=blocks}));
     // The final widths are stored with the style, so later runs start from them.
     style.Widths=widths;SaveStyle(view,style);
     GeoSiteLog.Write("CONSTRUCTION_TABLE_STYLE",JsonSerializer.Serialize(new{ViewId=view.Id.Value,LineId=line.Id.Value,HasCustomStyle=request.TableStyle!=null,style.TitleFill,style.HeaderFill,style.AlternateRows,style.TitleSize,style.HeaderSize,style.BodySize}));
     // The view stamp is rewritten with the label actually used, which the label precedence reads
     // next time.
     Mark(view,new("polygon-view",line.UniqueId,table.Label));
     // Regeneration makes note sizes current before Validate measures them; an exception from
     // Validate skips Commit below.
     doc.Regenerate();
     Validate(doc,view);
     viewIds.Add(view.Id.Value);reusableViewIds.Add(view.Id.Value);rowTotal+=table.Rows.Count;curveTotal+=table.Rows.Count(r=>r.IsArc);
     if(regenerate)regeneratedTables++;
     GeoSiteLog.Write(regenerate?"CONSTRUCTION_TABLE_REGENERATED":"CONSTRUCTION_TABLE_CREATED",JsonSerializer.Serialize(new{ViewId=view.Id.Value,ViewName=view.Name,Boundary=line.UniqueId,Table=table}));
    }
   }
   // With nothing drawn or reusable, for example a regenerate in which every line was missing, the
   // request fails.
   if(reusableViewIds.Count==0)throw new InvalidOperationException("Los polígonos seleccionados todavía no tienen cuadros independientes. Usa CREAR CUADROS primero.");
   sub.Commit();
   // The first reusable view is reported as the view to show; Tables counts only drawn views.
   var report=new Report(reusableViewIds[0],viewIds.Count,rowTotal,curveTotal,tables,regeneratedTables,existingTables,missingTables,reusableViewIds.Distinct().ToList());
   GeoSiteLog.Write("CONSTRUCTION_TABLES",JsonSerializer.Serialize(report));
   return report;
  }
 }
 /// <summary>
 /// Finds the first title note stamped for this line anywhere in the document and returns its
 /// label, or an empty string.
 /// </summary>
 private static string SavedLabel(Document doc,PropertyLine line)=>new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Select(e=>Read(e)).FirstOrDefault(s=>s?.Role=="title"&&s.Boundary==line.UniqueId)?.Label??"";
 /// <summary>
 /// Creates a stamped drafting view for the line, using a dedicated drafting view type that it
 /// reuses or creates.
 /// </summary>
 private static ViewDrafting NewView(Document doc,PropertyLine line,string label)
 {
  // The dedicated type is reused when present, otherwise duplicated from the first drafting type
  // found.
  var family=new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t=>t.ViewFamily==ViewFamily.Drafting&&t.Name=="FENDELOR_CUADRO_DE_CONSTRUCCION")??(ViewFamilyType)(new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t=>t.ViewFamily==ViewFamily.Drafting)??throw new InvalidOperationException("El proyecto no tiene un tipo de vista de diseño.")).Duplicate("FENDELOR_CUADRO_DE_CONSTRUCCION");
  if(string.IsNullOrWhiteSpace(label))label=SavedLabel(doc,line);var safe=System.Text.RegularExpressions.Regex.Replace(new string(label.ToUpperInvariant().Select(c=>char.IsLetterOrDigit(c)?c:'_').ToArray()),"_+","_").Trim('_');if(safe.Length>48)safe=safe[..48];if(safe.Length==0)safe="POLIGONO";var prefix=$"FENDELOR_CUADRO_{line.Id.Value}_{safe}";var names=new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v=>v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);int n=1;while(names.Contains($"{prefix}_{n:00}"))n++;var view=ViewDrafting.Create(doc,family.Id);view.Name=$"{prefix}_{n:00}";view.Scale=1;Mark(view,new("polygon-view",line.UniqueId,label));return view;
 }
 /// <summary>
 /// Turns rows keyed by the vertex a side leaves into rows keyed by the vertex it reaches, preceded
 /// by an initial row for the start vertex. Example: P1(P1-P2), P2(P2-P3), P3(P3-P1) become P1
 /// initial, P2(P1-P2), P3(P2-P3), P1(P3-P1), so the output has one extra row and the start vertex
 /// appears twice.
 /// </summary>
 public static List<Row> ArrivalRows(IReadOnlyList<Row> outgoing)
 {
  if(outgoing.Count==0)return [];
  var first=outgoing[0];
  // The initial row carries only the start vertex and its coordinates; Values prints every other
  // column blank for it.
  var rows=new List<Row>{new(first.Vertex,"",0,"",first.East,first.North,false,Initial:true)};
  for(int i=0;i<outgoing.Count;i++)
  {
   var source=outgoing[i];var destination=outgoing[(i+1)%outgoing.Count];
   // Side, distance, bearing and arc data stay with the side; only the vertex id and coordinates
   // come from the destination.
   rows.Add(source with{Vertex=destination.Vertex,East=destination.East,North=destination.North,Initial=false});
  }
  return rows;
 }
 /// <summary>
 /// Returns the nine column strings in order: from, to, three bearing parts, distance, vertex,
 /// north, east. The source distance text, when present, replaces the formatted geometric length.
 /// </summary>
 public static string[] Values(Row row)
 {
  var bearing=ArrivalSurveyTable.SplitBearing(row.Bearing);
  // Splits at the first hyphen only, so side A-B-C gives from A and to B-C; with no hyphen the to
  // column is blank.
  var sideParts=row.Side.Split('-',2);
  return [
   row.Initial?"":sideParts[0],
   row.Initial||sideParts.Length<2?"":sideParts[1],
   row.Initial?"":bearing.Item1,
   row.Initial?"":bearing.Item2,
   row.Initial?"":bearing.Item3,
   row.Initial?"":row.SourceDistance??Number(row.Distance),
   row.Vertex,Number(row.North),Number(row.East)];
 }
 /// <summary>
 /// Two points count as the same when they lie within one micrometre (1e-6 m).
 /// </summary>
 private static bool Same(SurveyPoint a,SurveyPoint? b)=>SurveyMath.DistanceMeters(a,b!)<0.000001;
 /// <summary>
 /// Measures every header and body cell with probe notes and widens the columns to fit, then rolls
 /// back so no probe remains.
 /// </summary>
 private static double[] MeasureColumns(Document doc,View view,Table table,ConstructionTraverseLayout layout,ElementId headType,ElementId bodyType,ConstructionTableStyle style)
 {
  double[] widths=style.Widths.ToArray();
  using var probe=new SubTransaction(doc);probe.Start();
  var notes=new List<(ConstructionTraverseLayout.Cell Cell,TextNote Note)>();
  void AddContent(ConstructionTraverseLayout.Cell cell,string role,ElementId type)
  {
   var content=style.TextAt(cell.Key,cell.Text);
   if(!string.IsNullOrWhiteSpace(content))notes.Add((cell,TextNote.Create(doc,view.Id,XYZ.Zero,content,new TextNoteOptions(CellType(doc,style,cell.Key,role,type)))));
  }
  // Cell keys sub:j and header:text match the keys Draw uses, so per-cell overrides are measured
  // with the same font and size they are drawn with.
  for(int j=0;j<layout.Subheaders.Length;j++)if(layout.Subheaders[j].Length>0)AddContent(new($"sub:{j}",layout.Subheaders[j],j,1,0,1),"header",headType);
  foreach(var group in layout.Groups)AddContent(new($"header:{group.Text}",group.Text,group.Start,group.End-group.Start,0,1),"header",headType);
  for(int i=0;i<table.Rows.Count;i++)foreach(var cell in layout.Cells(table.Rows[i],i))AddContent(cell,"body",bodyType);
  // Notes report their size only after regeneration.
  doc.Regenerate();
  foreach(var item in notes)
   ConstructionTraverseLayout.FitWidth(widths,item.Cell,UnitUtils.ConvertFromInternalUnits(item.Note.Width,UnitTypeId.Millimeters)+2*style.Padding+0.05);
  // The rollback discards the probe notes and any text types created while measuring.
  probe.RollBack();return widths;
 }
 /// <summary>
 /// Returns the fallback type unless the cell has a font, size or color override; otherwise it
 /// returns one text type per effective combination of those three.
 /// </summary>
 private static ElementId CellType(Document doc,ConstructionTableStyle style,string key,string role,ElementId fallback)
 {
  var cell=style.Cell(key);if(cell==null||(cell.Font==null&&cell.Size==null&&cell.Color==null))return fallback;
  var role2=role;
  // The name comes from a hash of the effective font, size and color, so cells with identical
  // settings share one type across cells and runs.
  var material=System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{style.FontAt(key,role2)}|{style.SizeAt(key,role2):R}|{style.ColorAt(key,role2)}"))).Substring(0,20);
  var name="FENDELOR_CUADRO_CELDA_"+material;
  var existing=new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault(t=>t.Name==name);
  if(existing!=null)return existing.Id;
  var type=(TextNoteType)((TextNoteType)doc.GetElement(fallback)).Duplicate(name);var color=ParseColor(style.ColorAt(key,role2));
  // Color is packed as red plus green shifted 8 bits plus blue shifted 16; #FF8000 gives 255 +
  // 32768 = 33023.
  type.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set(style.FontAt(key,role2));type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(Mm(style.SizeAt(key,role2)));type.get_Parameter(BuiltInParameter.TEXT_COLOR)?.Set(color.Red|color.Green<<8|color.Blue<<16);
  return type.Id;
 }
 /// <summary>
 /// Returns the title, header and body text types for this style, duplicated from the first text
 /// type in the project.
 /// </summary>
 private static (ElementId,ElementId,ElementId) Types(Document doc,ConstructionTableStyle style)
 {
  var seed=new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault()??throw new InvalidOperationException("Falta un tipo de texto en el proyecto.");
  // The signature hashes the whole serialized style, so any style change yields new type names,
  // while an identical style reuses the same three types.
  string signature=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(style)))).Substring(0,16);
  ElementId Create(string name,double size,string hex,string role)
  {
   name=$"{name}_{signature}";
   var existing=new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault(t=>t.Name==name);if(existing!=null)return existing.Id;
   var type=(TextNoteType)seed.Duplicate(name);var color=ParseColor(hex);
   type.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set(style.FontFor(role));type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(Mm(size));type.get_Parameter(BuiltInParameter.TEXT_COLOR)?.Set(color.Red|color.Green<<8|color.Blue<<16);type.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(1);type.get_Parameter(BuiltInParameter.TEXT_BOX_VISIBILITY)?.Set(0);type.get_Parameter(BuiltInParameter.LEADER_LINE_VISIBILITY)?.Set(1);type.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.Set(1.0);return type.Id;
  }
  return (Create("FENDELOR_CUADRO_TITULO",style.TitleSize,style.TitleColor,"title"),Create("FENDELOR_CUADRO_ENCABEZADO",style.HeaderSize,style.HeaderColor,"header"),Create("FENDELOR_CUADRO_DATO",style.BodySize,style.BodyColor,"body"));
 }
 /// <summary>
 /// Draws one block of rows with its top-left corner at x, y in millimetres, y decreasing downward;
 /// every element is stamped with the boundary key.
 /// </summary>
 private static void Draw(Document doc,View view,Table table,string key,double x,double y,double[] widths,(ElementId Title,ElementId Header,ElementId Body)types,ConstructionTableStyle style,ConstructionTraverseLayout layout,int firstRow,int rowCount,bool footer)
 {
  int lastRow=firstRow+rowCount;
  double total=widths.Sum();double title=style.TitleHeight;double header=style.HeaderRowHeight;double h=2*header;
  // t holds row top edges indexed by table row, with only the block's range filled. Example: y 0,
  // title 10 and header row 5 put the first row top at -20; a row 6 high with two bands puts the
  // next top at -32.
  var t=new double[table.Rows.Count+1];t[firstRow]=y-title-h;
  for(int r=firstRow;r<lastRow;r++)t[r+1]=t[r]-style.HeightAt(r)*ConstructionTraverseLayout.BandCount(table.Rows[r]);
  // x2 holds the ten column edges of the nine columns, starting at x.
  double top=t[lastRow];var x2=new double[10];x2[0]=x;for(int c=0;c<9;c++)x2[c+1]=x2[c]+widths[c];
  // Grid lines use a dedicated line subcategory, created on first use.
  var categories=doc.Settings.Categories;var lines=categories[BuiltInCategory.OST_Lines];var lineStyle=lines.SubCategories.Cast<Category>().FirstOrDefault(c=>c.Name=="FENDELOR_CUADRO_LINEA")??doc.Settings.Categories.NewSubcategory(lines,"FENDELOR_CUADRO_LINEA");
  var gridStyle=lineStyle.GetGraphicsStyle(GraphicsStyleType.Projection);
  // Title and header backgrounds are filled first; a white fill is skipped here because forceWhite
  // is false.
  Rect(x,y,total,title,style.FillAt("title",style.TitleFill),false);Rect(x,y-title,total,h,style.HeaderFill,false);
  // Row fills come first, then per-cell fills, which are forced even when white so a cell override
  // can cover a row fill.
  for(int r=firstRow;r<lastRow;r++){double bh=style.HeightAt(r);Rect(x,t[r],total,t[r]-t[r+1],style.RowFillAt(r),false);foreach(var cell in layout.Cells(table.Rows[r],r)){var fill=style.Cell(cell.Key)?.Fill;if(fill!=null)Rect(x2[cell.Column],t[r]-cell.Band*bh,x2[cell.Column+cell.Span]-x2[cell.Column],cell.Bands*bh,fill,true);}}
  var headerTop=y-title;
  // A full-height group fill covers both header rows; otherwise it covers only the top one.
  foreach(var group in layout.Groups){var fill=style.Cell("header:"+group.Text)?.Fill;if(fill!=null)Rect(x2[group.Start],headerTop,x2[group.End]-x2[group.Start],group.FullHeight?h:header,fill,true);}
  for(int c=0;c<layout.Subheaders.Length;c++)if(layout.Subheaders[c].Length>0){var fill=style.Cell($"sub:{c}")?.Fill;if(fill!=null)Rect(x2[c],headerTop-header,widths[c],header,fill,true);}
  // Draws the outer border on all four sides plus the line under the title.
  Line(x,y,x+total,y,true);Line(x,y-title,x+total,y-title,false);Line(x,y,x,top,true);Line(x+total,y,x+total,top,true);Line(x,top,x+total,top,true);
  // The width and height passed on are the cell minus padding; they are stored in the stamp, and
  // Validate checks the note against them.
  Text(layout.Title,x+total/2,y-title/2,total-2*style.Padding,title-2*style.Padding,types.Title,"title","title");
  foreach(var group in layout.Groups){double gh=group.FullHeight?h:header;Text(group.Text,(x2[group.Start]+x2[group.End])/2,headerTop-gh/2,x2[group.End]-x2[group.Start]-2*style.Padding,gh-2*style.Padding,types.Header,"header","header:"+group.Text);if(!group.FullHeight)Line(x2[group.Start],headerTop-header,x2[group.End],headerTop-header,false);}
  for(int c=0;c<layout.Subheaders.Length;c++)if(layout.Subheaders[c].Length>0)Text(layout.Subheaders[c],(x2[c]+x2[c+1])/2,headerTop-header*1.5,widths[c]-2*style.Padding,header-2*style.Padding,types.Header,"header","sub:"+c);
  // Columns 2, 5, 6 and 7 are split over the full height below the title, while LowerDividers
  // start under the first header row.
  foreach(int c in new[]{2,5,6,7})Line(x2[c],headerTop,x2[c],top,false);
  foreach(int divider in layout.LowerDividers)Line(x2[divider],headerTop-header,x2[divider],top,false);
  // Extra bands get inner lines only across the last two columns; each cell's text is centered in
  // the bands it spans.
  for(int r=firstRow;r<lastRow;r++){Line(x,t[r],x+total,t[r],false);double bh=style.HeightAt(r);for(int extra=1;extra<ConstructionTraverseLayout.BandCount(table.Rows[r]);extra++)Line(x2[7],t[r]-extra*bh,x2[9],t[r]-extra*bh,false);foreach(var cell in layout.Cells(table.Rows[r],r))Text(cell.Text,(x2[cell.Column]+x2[cell.Column+cell.Span])/2,t[r]-(cell.Band+cell.Bands/2.0)*bh,x2[cell.Column+cell.Span]-x2[cell.Column]-2*style.Padding,cell.Bands*bh-2*style.Padding,types.Body,"cell",cell.Key);}
  // Only the final block gets the footer.
  if(!footer)return;
  // Footer lines start 3 mm below the table and step down by the larger of the row height and
  // twice the body text size.
  double footerY=top-3;
  void Footer(string text)
  {
   Mark(TextNote.Create(doc,view.Id,new XYZ(Mm(x+3),Mm(footerY),0),text,new TextNoteOptions(types.Body)),new("footer",key,"",total-6,Math.Max(style.RowHeight,style.BodySize*2)));
   footerY-=Math.Max(style.RowHeight,style.BodySize*2);
  }
  Footer(table.Label);
  Footer($"Superficie: {AreaUnits.FormatArea(table.Area)}  Perímetro: {Number(table.Perimeter)} m");
  // This note appears only when some row printed a source distance.
  if(table.Rows.Any(r=>r.SourceDistance!=null))Footer("Mediciones de fuente conservadas; superficie y perímetro geométricos.");
  // Draws a solid masking filled region; region types are shared per color by name, created from
  // the first region type with a solid foreground pattern.
  void Rect(double left,double upper,double width,double height,string color,bool forceWhite=false)
  {
   // White fills are skipped unless forced.
   if(!forceWhite&&color.Equals("#FFFFFF",StringComparison.OrdinalIgnoreCase))return;
   var name="FENDELOR_CUADRO_RELLENO_"+color.TrimStart('#').ToUpperInvariant();
   var regionType=new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault(rt=>rt.Name==name);
   if(regionType==null)
   {
    var seed=new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault()??throw new InvalidOperationException("Este proyecto necesita un tipo de región rellenada para aplicar rellenos al cuadro.");
    var solid=new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().First(f=>f.GetFillPattern().IsSolidFill);
    regionType=(FilledRegionType)seed.Duplicate(name);
    regionType.ForegroundPatternId=solid.Id;regionType.ForegroundPatternColor=ParseColor(color);regionType.BackgroundPatternId=ElementId.InvalidElementId;regionType.IsMasking=true;
   }
   var corners=new[]{new XYZ(Mm(left),Mm(upper),0),new XYZ(Mm(left+width),Mm(upper),0),new XYZ(Mm(left+width),Mm(upper-height),0),new XYZ(Mm(left),Mm(upper-height),0)};
   var loop=CurveLoop.Create(Enumerable.Range(0,4).Select(i=>(Curve)Autodesk.Revit.DB.Line.CreateBound(corners[i],corners[(i+1)%4])).ToList());
   var region=FilledRegion.Create(doc,regionType.Id,view.Id,new List<CurveLoop>{loop});
   Mark(region,new("fill",key,""));
   // The outline takes the fill color, so it blends with the fill.
   view.SetElementOverrides(region.Id,new OverrideGraphicSettings().SetProjectionLineColor(ParseColor(color)).SetProjectionLineWeight(1));
  }
  // Draws a solid detail line in the table subcategory; borders and grid lines take separate
  // colors and weights.
  void Line(double fromX,double fromY,double toX,double toY,bool border=false)
  {
   var curve=doc.Create.NewDetailCurve(view,Autodesk.Revit.DB.Line.CreateBound(new XYZ(Mm(fromX),Mm(fromY),0),new XYZ(Mm(toX),Mm(toY),0)));
   curve.LineStyle=gridStyle;
   view.SetElementOverrides(curve.Id,new OverrideGraphicSettings().SetProjectionLineColor(ParseColor(border?style.BorderColor:style.GridColor)).SetProjectionLineWeight(border?style.BorderWeight:style.GridWeight).SetProjectionLinePatternId(LinePatternElement.GetSolidPatternId()));
   Mark(curve,new("grid",key,""));
  }
  // Places a centered note unless the effective text is blank; role cell resolves its type as body
  // but keeps cell in the stamp, which Validate reads.
  void Text(string source,double cx,double cy,double available,double height,ElementId type,string role,string cellKey)
  {
   var content=style.TextAt(cellKey,source);
   if(string.IsNullOrWhiteSpace(content))return;
   type=CellType(doc,style,cellKey,role=="cell"?"body":role,type);
   var note=TextNote.Create(doc,view.Id,new XYZ(Mm(cx),Mm(cy),0),content,new TextNoteOptions(type){HorizontalAlignment=HorizontalTextAlignment.Center,VerticalAlignment=VerticalTextAlignment.Middle});
   Mark(note,new(role,key,table.Label,available,height));
   // The comments parameter records the role and whether the text was overridden.
   note.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set("FENDELOR GeoSite · "+role+(style.Cell(cellKey)?.Text!=null?" · texto personalizado":""));
  }
 }
 /// <summary>
 /// Expects #RRGGBB; #1A2B3C gives red 26, green 43, blue 60.
 /// </summary>
 private static Color ParseColor(string h)=>new(Convert.ToByte(h.Substring(1,2),16),Convert.ToByte(h.Substring(3,2),16),Convert.ToByte(h.Substring(5,2),16));
 /// <summary>
 /// Every stamped text note must fit its stored width and height within a 0.02 mm tolerance;
 /// otherwise the whole update is refused.
 /// </summary>
 private static void Validate(Document doc,View view){foreach(var n in new FilteredElementCollector(doc,view.Id).OfClass(typeof(TextNote)).Cast<TextNote>().Where(n=>Read(n)?.Role is "cell" or "title" or "footer" or "header").ToList()){var s=Read(n)!;if(n.Width>Mm(s.Width+0.02)||n.Height>Mm(s.Height+0.02))throw new InvalidOperationException($"El texto «{n.Text.Trim()}» supera su celda del cuadro ({UnitUtils.ConvertFromInternalUnits(n.Width,UnitTypeId.Millimeters):F2} × {UnitUtils.ConvertFromInternalUnits(n.Height,UnitTypeId.Millimeters):F2} mm). Se conserva el cuadro anterior.");}
  // Manual items are unstamped text notes, curves and family instances that have a bounding box in
  // the view.
  var manual=new FilteredElementCollector(doc,view.Id).WhereElementIsNotElementType().Where(e=>Read(e)==null&&e is TextNote or CurveElement or FamilyInstance).Select(e=>e.get_BoundingBox(view)).Where(b=>b!=null).ToList();
  // Any stamped element whose box overlaps a manual box aborts the update; the comparisons are
  // strict, so boxes that only touch at an edge pass.
  foreach(var e in new FilteredElementCollector(doc,view.Id).WhereElementIsNotElementType().Where(e=>Read(e)!=null))
  { var box=e.get_BoundingBox(view);if(box!=null&&manual.Any(b=>box.Min.X<b.Max.X&&box.Max.X>b.Min.X&&box.Min.Y<b.Max.Y&&box.Max.Y>b.Min.Y))throw new InvalidOperationException("El cuadro se superpone a un elemento manual de la vista de diseño. Reubica ese elemento antes de actualizar; se conserva el cuadro anterior.");}
 }
 /// <summary>
 /// Roles in use are polygon-view, title, header, cell, footer, fill and grid; Width and Height are
 /// millimetres and are set only for notes.
 /// </summary>
 private sealed record Stamp(string Role,string Boundary,string Label="",double Width=0,double Height=0);
 /// <summary>
 /// Distances and coordinates are in metres and Sweep is in degrees; Initial marks the start row
 /// added by ArrivalRows.
 /// </summary>
 public sealed record Row(string Vertex,string Side,double Distance,string Bearing,double East,double North,bool IsArc,double Radius=0,double Sweep=0,bool Initial=false,string? SourceDistance=null,double Chord=0,double? CenterEast=null,double? CenterNorth=null);
 /// <summary>
 /// Area is in square metres and Perimeter in metres.
 /// </summary>
 public sealed record Table(long BoundaryId,string Label,double Area,double Perimeter,List<Row> Rows,string NumberingEvidence);
 /// <summary>
 /// Tables counts drawn views; ViewIds lists drawn and reused views without duplicates.
 /// </summary>
 public sealed record Report(long ViewId,int Tables,int Rows,int Curves,int Created,int Regenerated,int Existing,int Missing,List<long> ViewIds);
}
