/*
 * Reads survey boundary tables that carry curve centers, either from OCR word boxes or from
 * spreadsheet-like rows, into datasets that are always flagged for review. ReadOcr finds a center
 * header and the X and Y column headers, groups words into rows by vertical position, and treats
 * rows level with a center word as arc centers attached to earlier points instead of boundary
 * vertices. ReadRows maps header names to column indexes, numbers non-numeric point labels, and
 * builds arcs from center columns. Both end by running SurveyMath validation, area and perimeter,
 * storing any thrown message as an error.
 */
using System.IO;
using System.Text.RegularExpressions;
namespace MelteRio.GeoSite.Services;
public static class CurveTableReader
{
 /// <summary>
 /// Horizontal and vertical centers of a word box; all column and row matching compares these
 /// centers.
 /// </summary>
 static double C(Models.OcrWord w)=>w.Left+w.Width/2;
 static double Y(Models.OcrWord w)=>w.Top+w.Height/2;
 /// <summary>
 /// Uppercases and strips everything but letters and digits, so "Centro:" matches "CENTRO".
 /// </summary>
 static string Norm(string s)=>Regex.Replace(s.ToUpperInvariant(),"[^A-Z0-9]","");
 public static List<Models.DerroteroDataset> ReadOcr(string path, IReadOnlyList<Models.OcrPage> pages)
 {
  var result=new List<Models.DerroteroDataset>();
  foreach(var pg in pages)
  {
   // Pages without a center header are skipped; the first one anchors the header search, but every
   // center word is later used to mark center rows.
   var words=pg.Words.Where(w=>Norm(w.Text)is"CENTRO"or"CENTER"or"CENTRE").ToList();if(words.Count==0)continue;
   // The X header chosen is the one vertically closest to the first center word.
   var x=pg.Words.Where(w=>Norm(w.Text)is"X"or"XX"or"ESTE"or"EASTING").OrderBy(w=>Math.Abs(Y(w)-Y(words[0]))).FirstOrDefault();if(x==null)continue;
   // The Y header must lie left of X and within twice the taller word height of its line; the
   // rightmost such candidate wins.
   var y=pg.Words.Where(w=>Norm(w.Text)is"Y"or"NORTE"or"NORTHING").OrderByDescending(w=>C(w)).Where(w=>C(w)<C(x)&&Math.Abs(Y(w)-Y(x))<Math.Max(w.Height,x.Height)*2).FirstOrDefault();
   var ds=new Models.DerroteroDataset{Id=Path.GetFileName(path)+":curves:"+pg.PageNumber,Label=$"Poligonal con curvas · página {pg.PageNumber}",SourceKind="OCR",SourcePageNumber=pg.PageNumber,RequiresReview=true,OcrEvidence=pg.Text};
   if(y==null){ds.Errors.Add("Se detectó centro de curva, pero la columna Y/Norte no es legible. No se interpreta como polígono recto.");result.Add(ds);continue;}
   // Column windows are fractions of this spacing, e.g. X at 500 and Y at 400 gives spacing 100
   // and an easting window of 455 to 545.
   var spacing=C(x)-C(y);var height=Math.Max(x.Height,y.Height);
   var rows=new List<(Models.SurveyPoint p,double RowY)>();
   foreach(var east in pg.Words.Where(w=>C(w)>C(x)-spacing*.45&&C(w)<C(x)+spacing*.45&&Y(w)>Y(y)+height))
   {
    // A word level with an already-read row is skipped, so each line is read once.
    if(rows.Any(r=>Math.Abs(r.RowY-Y(east))<height*.8))continue;
    // Fragments in the easting window are joined left to right; values under 100 in magnitude are
    // rejected as not being coordinates.
    var nr=pg.Words.Where(w=>Math.Abs(Y(w)-Y(east))<height*.8&&C(w)>C(x)-spacing*.45&&C(w)<C(x)+spacing*.45).OrderBy(w=>w.Left).ToList();if(!Number(string.Join("",nr.Select(w=>w.Text)).Trim('|'),out var easting)||Math.Abs(easting)<100)continue;
    // The northing window reaches 0.6 spacing left of Y; the point id is the rightmost all-digit
    // word between 0.6 and 1.25 spacings left of Y.
    var nrb=pg.Words.Where(w=>Math.Abs(Y(w)-Y(east))<height*.8&&C(w)>C(y)-spacing*.6&&C(w)<C(y)+spacing*.45).OrderBy(w=>w.Left).ToList();var northingText=string.Join("",nrb.Select(w=>w.Text));var pid=pg.Words.Where(w=>C(w)<C(y)-spacing*.6&&C(w)>C(y)-spacing*1.25&&Math.Abs(Y(w)-Y(east))<height*.8&&Regex.IsMatch(w.Text,"^\\d+$")).OrderByDescending(C).FirstOrDefault();
    // Rows lacking an id or a readable northing are dropped without an error.
    if(pid!=null&&Number(northingText,out var northing)&&int.TryParse(pid.Text,out var n))rows.Add((new Models.SurveyPoint{Number=n,NorthingMeters=northing,EastingMeters=easting},Y(east)));
   }
   rows=rows.OrderBy(r=>r.RowY).ToList();
   Models.SurveyPoint? previous=null;
   for(int i=0;i<rows.Count;i++)
   {
    var row=rows[i];
    // A row counts as a center row when a center word sits within 0.6 word height of it.
    var hasCenter=words.Any(w=>Math.Abs(Y(w)-row.RowY)<height*.6);
    if(!hasCenter)
    {if(ds.Points.Count>0)previous=ds.Points[^1];if(ds.Points.Any(p=>p.Number==row.p.Number)){if(ds.Points[0].Number!=row.p.Number||SurveyMath.DistanceMeters(ds.Points[0],row.p)>.002)ds.Errors.Add("Punto repetido inconsistente en el recorrido.");ds.Points.Add(row.p);continue;}row.p.Sequence=ds.Points.Count+1;ds.Points.Add(row.p);continue;}
    if(previous==null){ds.Errors.Add("Centro de curva sin tramo anterior identificable.");continue;}
    // Radius and length labels are searched between this row and the next, or 8 heights down on
    // the last row.
    var bottom=i+1<rows.Count?rows[i+1].RowY:row.RowY+height*8;
    var radioWord=pg.Words.Where(w=>Norm(w.Text)is"RADIO"or"RADIUS"&&Y(w)>row.RowY&&Y(w)<bottom).OrderBy(w=>Y(w)).FirstOrDefault();double? radio=null;
    if(radioWord!=null)
    {var rw=pg.Words.Where(w=>C(w)>C(radioWord)&&C(w)<C(y)-spacing*.65&&Math.Abs(Y(w)-Y(radioWord))<height).OrderBy(C).FirstOrDefault(w=>Number(w.Text,out _));if(rw!=null&&Number(rw.Text,out var r))radio=r;}
    // The length value must be positive and left of the X header center.
    var endPoint=ds.Points.Last();double? length=null;var longWord=pg.Words.Where(w=>Norm(w.Text).StartsWith("LONG")&&Y(w)>row.RowY&&Y(w)<bottom).OrderBy(w=>Y(w)).FirstOrDefault();if(longWord!=null){var lw=pg.Words.Where(w=>C(w)>C(longWord)&&C(w)<C(x)&&Math.Abs(Y(w)-Y(longWord))<height*.7).OrderBy(C).FirstOrDefault(w=>Number(w.Text,out var v)&&v>0);if(lw!=null&&Number(lw.Text,out var len))length=len;}
   // The center belongs to the auxiliary
   // coordinate list, not to the polygon boundary.
   var c=previous.EastingMeters-row.p.EastingMeters;var d=previous.NorthingMeters-row.p.NorthingMeters;
   var e=endPoint.EastingMeters-row.p.EastingMeters;var f=endPoint.NorthingMeters-row.p.NorthingMeters;
   // Direction comes from the cross product of center-to-start and center-to-end; e.g. start
   // (0,1), end (1,0) gives 0*0-1*1 = -1, clockwise.
   previous.OutgoingArc=new Models.SurveyArc{EndPointNumber=endPoint.Number,CenterPointNumber=row.p.Number,CenterEastingMeters=row.p.EastingMeters,CenterNorthingMeters=row.p.NorthingMeters,ReportedRadiusMeters=radio,ReportedLengthMeters=length,Clockwise=(c*f-d*e)<0};
   ds.Warnings.Add($"Curva P{previous.Number}→P{endPoint.Number}: centro auxiliar P{row.p.Number}; confirma radio, sentido y longitud calculada. El centro no se añade al contorno.");
   }
   // Drops the closing copy of the first point.
   if(ds.Points.Count>1&&ds.Points[0].Number==ds.Points[^1].Number)ds.Points.RemoveAt(ds.Points.Count-1);
   if(ds.Points.Count<3||!ds.Points.Any(p=>p.OutgoingArc!=null))ds.Errors.Add("No se identificó una cadena completa con sus centros auxiliares.");
   try{SurveyMath.Validate(ds.Points);ds.CalculatedAreaSquareMeters=SurveyMath.AreaSquareMeters(ds.Points);ds.CalculatedPerimeterMeters=SurveyMath.PerimeterMeters(ds.Points);}catch(Exception ex){ds.Errors.Add(ex.Message);}
   // Reported area is taken from page text, independent of the table.
   var am=Regex.Match(pg.Text,@"AREA\s*[:=]?\s*([0-9.,]+)",RegexOptions.IgnoreCase);if(am.Success&&Number(am.Groups[1].Value,out var area))ds.ReportedAreaSquareMeters=area;
   // Source rows keep center rows too, in vertical order.
   ds.Rows=rows.Select((r,i)=>new Models.DerroteroSourceRow{SourceRowNumber=i+1,StartPointNumber=r.p.Number,StartEastingMeters=r.p.EastingMeters,StartNorthingMeters=r.p.NorthingMeters,RawText=$"{r.p.Number} | {r.p.NorthingMeters:R} | {r.p.EastingMeters:R}"}).ToList();
   ds.Warnings.Insert(0,"Lectura OCR de curvas: revisa las coordenadas, el orden y cada centro antes de crear. Las longitudes ilegibles no sustituyen la geometría.");result.Add(ds);
  }
  return result;
 }
 /// <summary>
 /// Strips spaces, pipes and quote marks that OCR leaves around numbers before parsing.
 /// </summary>
 public static bool Number(string s,out double value)=>DerroteroTableReader.TryNumber(s.Trim().Trim('|','\'','"','‘','’'),out value);
 public static List<Models.DerroteroDataset> ReadRows(string path,IReadOnlyList<List<string>> rows,string kind)
 {
  // Returns null instead of a dataset when there are no rows, required columns are missing, or no
  // arc data exists.
  if(rows.Count==0)return null!;var h=rows[0].Select(Norm).ToList();
  int point=h.FindIndex(h=>h is"PUNTO"or"POINT"or"V"),c=h.FindIndex(h=>h is"X"or"ESTE"or"EASTING"),d=h.FindIndex(h=>h is"Y"or"NORTE"or"NORTHING"),e=h.FindIndex(h=>h is"CENTROX"or"CENTEREASTING"),f=h.FindIndex(h=>h is"CENTROY"or"CENTERNORTHING"),radius=h.FindIndex(h=>h is"RADIO"or"RADIUS"),sense=h.FindIndex(h=>h is"SENTIDO"or"DIRECTION");
  if(point<0||c<0||d<0)return null!;
  // Curve data means a center column exists or some row has radius or direction text.
  bool optional()=>e>=0||f>=0||rows.Skip(1).Any(r=>!string.IsNullOrWhiteSpace(C(r,radius))||!string.IsNullOrWhiteSpace(C(r,sense)));if(!optional())return null!;
  var ds=new Models.DerroteroDataset{Label=Path.GetFileNameWithoutExtension(path),SourceKind=kind,RequiresReview=true,SourceCells=rows.Select(r=>r.ToList()).ToList()};
  if(e<0||f<0)ds.Errors.Add("Hay datos de arco, pero faltan columnas de centro Este y Norte. No se convierte el arco en una recta.");
  // Positive integer labels are reserved so generated numbers never collide with them.
  var explicitIds=rows.Skip(1).Select(r=>int.TryParse(C(r,point),out var id)&&id>0?id:0).Where(id=>id>0).ToHashSet();var generated=new HashSet<int>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);int next=1;
  foreach(var row in rows.Skip(1)){if(row.All(string.IsNullOrWhiteSpace))continue;
   var raw=C(row,point).Trim();if(raw.Length==0||!Number(C(row,c),out var east)||!Number(C(row,d),out var north)){ds.Errors.Add("Fila de coordenadas ilegible.");continue;}
   if(!seen.Add(raw))ds.Errors.Add($"El punto {raw} está repetido.");
   // Non-numeric labels get the lowest free number, e.g. rows "A", "1", "B" give A=2, 1=1, B=3.
   bool numeric=int.TryParse(raw,out var number)&&number>0;if(!numeric){while(explicitIds.Contains(next)||generated.Contains(next))next++;number=next++;}generated.Add(number);var p=new Models.SurveyPoint{Number=number,Label=numeric?null:raw,EastingMeters=east,NorthingMeters=north,Sequence=ds.Points.Count+1};ds.Points.Add(p);
   // Without both center values the point stays a plain vertex and an error is recorded.
   if(new[]{e,f,radius,sense}.Any(index=>!string.IsNullOrWhiteSpace(C(row,index)))){if(!Number(C(row,e),out var ce)||!Number(C(row,f),out var cn)){ds.Errors.Add($"Punto {raw}: centro de arco incompleto. No se sustituye por una recta.");continue;}
    // An unrecognized direction records an error but the arc is still built with Clockwise false.
    var direction=Norm(C(row,sense));if(direction is not("CW"or"CCW"or"HORARIO"or"ANTIHORARIO"))ds.Errors.Add("Cada arco necesita sentido CW/HORARIO o CCW/ANTIHORARIO.");
    if(!string.IsNullOrWhiteSpace(C(row,radius))&&!Number(C(row,radius),out var r))ds.Errors.Add($"Punto {raw}: radio de arco ilegible.");
    p.OutgoingArc=new Models.SurveyArc{CenterEastingMeters=ce,CenterNorthingMeters=cn,ReportedRadiusMeters=Number(C(row,radius),out var rr)?rr:null,Clockwise=direction is"CW"or"HORARIO"};
   }
  }
  // Each arc ends at the following point, the last one wrapping to the first.
  for(int i=0;i<ds.Points.Count;i++)
   if(ds.Points[i].OutgoingArc!=null)
    ds.Points[i].OutgoingArc!.EndPointNumber=ds.Points[(i+1)%ds.Points.Count].Number;
  try{SurveyMath.Validate(ds.Points);ds.CalculatedAreaSquareMeters=SurveyMath.AreaSquareMeters(ds.Points);ds.CalculatedPerimeterMeters=SurveyMath.PerimeterMeters(ds.Points);}catch(Exception ex){ds.Errors.Add(ex.Message);}
  return new List<Models.DerroteroDataset>{ds};
 }
 /// <summary>
 /// A missing column index of -1 or a short row reads as empty text.
 /// </summary>
 internal static string C(List<string> r,int k)=>k>=0&&k<r.Count?r[k]:"";
}
