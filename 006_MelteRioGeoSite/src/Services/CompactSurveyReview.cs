using System.Data;
using System.Text.RegularExpressions;
using MelteRio.GeoSite.Models;
namespace MelteRio.GeoSite.Services;
/// <summary>Renders a topographic survey table compactly: V, X/Y, B-A, bearing, distance.</summary>
public static class CompactSurveyReview
{
    public static bool? FirstIsNorth(DerroteroDataset source, DataTable table)
    {
        foreach (var row in source.SourceCells)
        {
            var y = row.FindIndex(c => Regex.IsMatch(c.Trim(), @"^(Y|NORTE|NORTHING|NORTH)$", RegexOptions.IgnoreCase));
            var x = row.FindIndex(c => Regex.IsMatch(c.Trim(), @"^(X|ESTE|EASTING|EAST)$", RegexOptions.IgnoreCase));
            if (y >= 0 && x >= 0) return y < x; // first X/Y column shows N or E confidently
            int point = row.FindIndex(c => Regex.IsMatch(c.Trim(), @"^(V|VERTICE|PUNTO|VERTEX|POINT)$", RegexOptions.IgnoreCase));
            if (point >= 0 && point + 2 < row.Count)
            {
                var a = row[point+1].Trim().ToUpperInvariant(); var b = row[point+2].Trim().ToUpperInvariant();
                if (a is "Y" or "NORTE" or "NORTHING" && b is "X" or "ESTE" or "EASTING") return true;
                if (a is "X" or "ESTE" or "EASTING" && b is "Y" or "NORTE" or "NORTHING") return false;
            }
        }

        // Cartesian tables have no axis labels. Test whether bearing/distance projects
        // onto consecutive X/Y differences in either column convention.
        // A fixed or unrelated third column scores poorly in both conventions and is rejected.
        var scores = new double[2]; int comparable = 0;
        foreach (DataRow row in table.Rows)
            if (SurveyTextSyntax.TrySegment(row[3]?.ToString(), out var sn, out var en) && BearingTraverseService.TryAzimuth(row[4]?.ToString(), out var az))
            {
                var next = table.Rows.Cast<DataRow>().FirstOrDefault(r => r[0].ToString() == en.ToString()); if (next == null) continue;
                if (!DerroteroTableReader.TryNumber(row[1].ToString(), out var e1) || !DerroteroTableReader.TryNumber(row[2].ToString(), out var n1) ||
                    !DerroteroTableReader.TryNumber(next[1].ToString(), out var e2) || !DerroteroTableReader.TryNumber(next[2].ToString(), out var n2)) continue;
                var rad = az * Math.PI / 180; var de = e2-e1; var dn = n2-n1; var d = Math.Sqrt(de*de+dn*dn);
                if (d < .001) continue;                 // a zero-length segment gives no direction
                scores[0] += Math.Pow(de/d-Math.Cos(rad),2)+Math.Pow(dn/d-Math.Sin(rad),2); // A is North, B is East
                scores[1] += Math.Pow(dn/d-Math.Cos(rad),2)+Math.Pow(de/d-Math.Sin(rad),2); // A is East, B is North
                comparable++;
            }
        // Require a close fit in one convention and a clear margin over the other.
        if (comparable >= 2 && Math.Min(scores[0],scores[1])<comparable*.02 && Math.Abs(scores[0]-scores[1])>comparable*.5)
            return scores[0] < scores[1];
        return null;
    }

    public static DataTable? Build(DerroteroDataset source)
    {
        if (source.RequiresOcrConfirmation) return null;
        var rows = source.SourceCells;
        int header = rows.FindIndex(r => r.Any(c => Regex.IsMatch(c.Trim(), @"^(V|VERTICE|PUNTO|VERTEX|POINT)$", RegexOptions.IgnoreCase)));
        if (header < 0) return null;
        int Col(string pattern) => rows.Take(header+1).Select(r => r.FindIndex(c => Regex.IsMatch(c.Trim(), pattern, RegexOptions.IgnoreCase))).Where(i=>i>=0).DefaultIfEmpty(-1).Last();
        int id = rows[header].FindIndex(c => Regex.IsMatch(c.Trim(), @"^(V|VERTICE|PUNTO|VERTEX|POINT)$", RegexOptions.IgnoreCase));
        int nY = Col(@"^(Y|NORTE|NORTHING|NORTH)$"), nX = Col(@"^(X|ESTE|EASTING|EAST)$");
        int a = nY>=0 && nX>=0 ? Math.Min(nY,nX): id+1, b = nY>=0 && nX>=0 ? Math.Max(nY,nX): id+2;
        int bearing = Col(@"^(RUMBO|BEARING|AZIMUT|AZIMUTH)$"), dist = Col(@"^(DIST[.]?|DISTANCIA|DISTANCE|LENGTH)(\s*\(.*\))?$"), se = Col(@"^(EST[.]?|LADO|TRAMO|SEGMENT)$");
        if (bearing<0) bearing=id-2; if (dist<0) dist=id-1; if(se<0) se=0;
        var data = rows.Skip(header+1).Where(r=>r.Any(c=>!string.IsNullOrWhiteSpace(c))).ToList();
        string Cell(List<string> row, int col) => col>=0 && col<row.Count ? row[col].Trim(): "";
        if (data.Any(r => r.Count<=id || !Regex.IsMatch(r[id].Trim(), @"^[Pp]?\d+$"))) return null;
        if (data.Count<3) return null;
        var table = new DataTable(); table.Columns.Add("Punto"); table.Columns.Add("Coordenada A"); table.Columns.Add("Coordenada B");
        table.Columns.Add("Tramo"); table.Columns.Add("Rumbo"); table.Columns.Add("Distancia");
        for (int i=0;i<data.Count;i++)
        {
            var row = data[i];
            if (i==data.Count-1 && Cell(row,id)==Cell(data[0],id)) continue; // closure row starts where V1 started and is omitted
            table.Rows.Add(Cell(row,id), Cell(row,a), Cell(row,b), "", "", "");
        }
        foreach (var row in data)
        {
            // Each segment's bearing and distance go to the row of its starting point.
            var segment = Regex.Match(Cell(row, se), @"^\s*[Pp]?(\d+)\s*(?:[-–—−/\\]|\s)");
            if (!segment.Success || bearing<0 || dist<0) continue;
            var target = table.Rows.Cast<DataRow>().FirstOrDefault(r => r[0].ToString() == segment.Groups[1].Value);
            if (target != null)
            {
                target[3] = SurveyTextSyntax.TrySegment(Cell(row, se), out var f, out var t) ? $"{f}–{t}" : Cell(row, se);
                target[4] = Cell(row, bearing);
                target[5] = Cell(row, dist);
            }
        }
        return table;
    }
}
