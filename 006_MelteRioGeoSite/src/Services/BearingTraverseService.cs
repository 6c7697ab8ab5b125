/*
 * Turns bearing and distance rows into a traverse that starts at east 0, north 0. Read parses each
 * row's bearing with TryAzimuth, steps the running position along it and stores each leg's start
 * as a vertex. It then checks how far the walk ends from the origin against a tolerance, and it
 * computes area only when no errors were collected.
 */
using System.Text.RegularExpressions; using MelteRio.GeoSite.Models;
namespace MelteRio.GeoSite.Services;
/// <summary>Pure bearing/distance traverse engine: relative origin, bearing parsing, accumulation, and closure checking.</summary>
public static class BearingTraverseService
{
    /// <summary>
    /// Accepts a bare cardinal letter, a quadrant bearing such as N 28°44'42" E, or a plain azimuth
    /// in decimal or degrees-minutes-seconds. On success degrees holds a clockwise azimuth from
    /// north, from 0 up to but not including 360.
    /// </summary>
    public static bool TryAzimuth(string raw, out double degrees)
    {
        degrees = 0;
        // Typographic degree and prime marks are folded into °, ' and ", and runs of whitespace
        // become one space, so the patterns below see a single spelling.
        string s = Regex.Replace(raw.Trim().ToUpperInvariant().Replace('º', '°').Replace('′', '\'').Replace('’', '\'').Replace('´', '\'').Replace('″', '"').Replace('”', '"'), "\\s+", " ");
        // O is accepted as west alongside W and maps to 270.
        if (s is "N" or "E" or "S" or "W" or "O") { degrees = s == "N" ? 0 : s == "E" ? 90 : s == "S" ? 180 : 270; return true; }
        // Common layout columns: N 28°46'04'' E rather than N28°...E.
        var quadrant = Regex.Match(s, @"^([NSEOW])\s*(.*?)\s*([NSEOW])$");
        string body = quadrant.Success ? quadrant.Groups[2].Value : s;
        body = body.Trim();
        // OCR commonly changes a degree marker into a space: 28 44 42 means 28°44'42".
        var ocrDms = Regex.Match(body, @"^(\d{1,3})\s+(\d{1,2})\s+(\d{1,2}(?:[.,]\d+)?)$");
        if (ocrDms.Success)
            body = $"{ocrDms.Groups[1].Value}°{ocrDms.Groups[2].Value}'{ocrDms.Groups[3].Value}\"";
        var dms = Regex.Match(body, @"^(\d{1,3})\s*(?:°|\s)\s*(\d{1,2})\s*(?:'|\s)\s*(\d{1,2}(?:[.,]\d+)?)?\s*(?:''|[""'])?$");
        if (dms.Success)
        {
            double seconds = 0;
            if (dms.Groups[3].Success && !DerroteroTableReader.TryNumber(dms.Groups[3].Value, out seconds)) return false;
            // Minutes or seconds of 60 or more reject the bearing; 28°44'42" gives 28 + 44/60 +
            // 42/3600 = 28.745.
            int d = int.Parse(dms.Groups[1].Value), m = int.Parse(dms.Groups[2].Value); if (m >= 60 || seconds >= 60) return false;
            degrees = d + m / 60d + seconds / 3600d;
        }
        else if (!DerroteroTableReader.TryNumber(body.TrimEnd('°'), out degrees)) return false;
        if (quadrant.Success)
        {
            if (degrees < 0 || degrees > 90) return false;
            bool nNorth = quadrant.Groups[1].Value == "N", east = quadrant.Groups[3].Value == "E";
            string start = quadrant.Groups[1].Value, end = quadrant.Groups[3].Value;
            // Quadrant angles must be 0 to 90 and are turned from the first letter toward the
            // second: S 28.745 E becomes 180 − 28.745 = 151.255, and N 10 W becomes 350.
            if (start is "N" or "S") { if (end is not ("E" or "O" or "W")) return false; degrees = nNorth ? east ? degrees : 360 - degrees : east ? 180 - degrees : 180 + degrees; }
            else { if (end is not ("N" or "S")) return false; degrees = start == "E" ? (end == "N" ? 90 - degrees : 90 + degrees) : (end == "N" ? 270 + degrees : 270 - degrees); }
        }
        else if (degrees < 0 || degrees >= 360) return false;
        // N 0 W yields 360 here and wraps to 0.
        degrees %= 360;
        return double.IsFinite(degrees);
    }

    public static DerroteroDataset Read(string path, IReadOnlyList<List<string>> rows, int bearing, int distance, string title, bool ocr = false)
    {
        var dataset = new DerroteroDataset { Id = path + ":rumbos", Label = string.IsNullOrWhiteSpace(title) ? "Rumbos y distancias · origen 0,0" : title, RequiresReview = true, RelativeFromBearings = true, SourceKind = "RUMBOS", SourceCells = rows.Select(r => r.ToList()).ToList() };
        double east = 0, north = 0;
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var r = rows[rowIndex]; if (r.All(string.IsNullOrWhiteSpace)) continue;
            // A column index outside the row yields an empty cell, which fails parsing and records
            // a row error.
            string bearingText = bearing >= 0 && bearing < r.Count ? r[bearing] : "", distText = distance >= 0 && distance < r.Count ? r[distance] : "";
            string effectiveBearing = bearingText;
            // A supervised OCR image may misread the degree marker as zero: S 28044'42'' E
            // is interpreted conservatively as S 28°44'42" E, but the row remains under review.
            if (ocr && !TryAzimuth(bearingText, out _))
            {
                var zeroDegree = Regex.Match(bearingText.Trim(), @"^([NS])\s*(\d{1,2})0(\d{2})\s*'\s*(\d{2}(?:[.,]\d+)?)\s*(?:''|"")?\s*([EOW])$", RegexOptions.IgnoreCase);
                if (zeroDegree.Success)
                {
                    // For S 28044'42'' E the digits split as 28, 0 and 44, so the candidate reads
                    // S 28°44'42" E; it replaces the text only if it then parses.
                    var candidate = $"{zeroDegree.Groups[1].Value} {zeroDegree.Groups[2].Value}°{zeroDegree.Groups[3].Value}'{zeroDegree.Groups[4].Value}\" {zeroDegree.Groups[5].Value}";
                    if (TryAzimuth(candidate, out _)) { effectiveBearing = candidate; dataset.Warnings.Add($"Fila {rowIndex + 1}: posible ° leído como 0. Fuente «{bearingText}» → interpretación «{candidate}». Confirma en la imagen."); }
                }
            }
            // A bad row adds an error and adds no vertex or leg, and the walk continues from the
            // same position.
            if (!TryAzimuth(effectiveBearing, out var az) || !DerroteroTableReader.TryNumber(distText, out var len) || len <= 0)
            { dataset.Errors.Add($"Fila {rowIndex + 1}: rumbo/azimut o distancia inválidos. No se reconstruye el tramo."); continue; }
            // Each vertex is a leg's start, so the final end point is never stored and the polygon
            // closes back to vertex 1.
            dataset.Points.Add(new SurveyPoint { Number = dataset.Points.Count + 1, EastingMeters = east, NorthingMeters = north });
            var rad = az * Math.PI / 180;
            var metadata = new DerroteroSourceRow { SourceRowNumber = rowIndex + 1, Bearing = bearingText, ReportedDistanceMeters = len, StartEastingMeters = east, StartNorthingMeters = north, RawText = string.Join(" | ", r) };
            // Azimuth is clockwise from north, so east uses sine and north uses cosine: 90 degrees
            // over 10 m adds 10 to east only.
            east += len * Math.Sin(rad); north += len * Math.Cos(rad);
            metadata.EndEastingMeters = east; metadata.EndNorthingMeters = north; dataset.Rows.Add(metadata); dataset.CalculatedPerimeterMeters += len;
        }
        dataset.ClosureErrorMeters = Math.Sqrt(east * east + north * north);
        // Tolerance is 1:100000 of the perimeter with a 0.02 m floor: a 500 m perimeter gets 0.02
        // m, and a 10 km one gets 0.1 m.
        var tolerance = Math.Max(0.02, dataset.CalculatedPerimeterMeters * 0.00001);
        if (dataset.ClosureErrorMeters > tolerance) dataset.Errors.Add($"Derrotero abierto: error de cierre {dataset.ClosureErrorMeters:F4} m; tolerancia {tolerance:F4} m. No se ajustan las mediciones.");
        dataset.Warnings.Add($"Geometría relativa: inicio E=0 / N=0. Cierre: {dataset.ClosureErrorMeters:F6} m. Revisa unidades (metros) y rumbo cuadrantal o azimut horario desde el norte.");
        if (dataset.ClosureErrorMeters > 1e-8 && dataset.ClosureErrorMeters <= tolerance)
            dataset.Warnings.Add("El último extremo medido está dentro de tolerancia: el límite nativo se cierra al primer vértice. No se redistribuye el error entre tramos.");
        if (dataset.Points.Count < 3) dataset.Errors.Add("Se requieren tres o más tramos.");
        // Area is computed only when no errors were recorded, and a validation exception becomes
        // an error instead of escaping.
        if (dataset.Errors.Count == 0) { try { SurveyMath.Validate(dataset.Points); dataset.CalculatedAreaSquareMeters = SurveyMath.AreaSquareMeters(dataset.Points); } catch (Exception ex) { dataset.Errors.Add(ex.Message); } }
        return dataset;
    }
}
