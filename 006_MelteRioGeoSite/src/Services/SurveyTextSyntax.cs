/*
 * Parses the text of a survey table. TrySegment reads a pair of point numbers such as "P3-P4", and
 * HalfUnit turns the number of written decimals into a rounding allowance.
 * TraverseEvidenceValidator.Compare checks each bearing/distance leg against the table's
 * coordinates and adds warnings or errors to the table.
 */
using System;
using System.Text.RegularExpressions;

namespace MelteRio.GeoSite.Services;

/// <summary>Reconoce segmentos y explicita la tolerancia por números con decimales.</summary>
public static class SurveyTextSyntax
{
    public static bool TrySegment(string? text, out int start, out int end)
    {
        // Both outputs are reset first, so a failed match leaves them at zero. The separator may
        // be any dash, a slash, a backslash or whitespace, and each number may carry an optional
        // P. "P3 - p4" gives 3 and 4, while "5-5", "0-2" or a number too large for int returns
        // false.
        start = end = 0;
        var match = Regex.Match(text ?? "", @"^\s*[Pp]?(\d+)\s*(?:[-–—−/\\]|\s)\s*[Pp]?(\d+)\s*$");
        return match.Success && int.TryParse(match.Groups[1].Value, out start)
            && int.TryParse(match.Groups[2].Value, out end) && start > 0 && end > 0 && start != end;
    }

    /// <summary>0.5×10⁻ⁿ para la precisión escrita; si no hay decimales, usa el valor de respaldo.</summary>
    public static double HalfUnit(string text, double fallback = 0.0005)
    {
        // A dot and a comma both mark decimals. "12.34" has two digits and gives 0.005, "12,5"
        // gives 0.05, and "12" or "1.2e3" return the fallback.
        var match = Regex.Match(text.Trim(), @"^[+-]?\d+[.,](\d+)$");
        return match.Success ? 0.5 * Math.Pow(10, -match.Groups[1].Length) : fallback;
    }
}

internal static class TraverseEvidenceValidator
{
    /// <summary>Distingue error del rumbo/distancia de discrepancia por redondeo en coordenadas.</summary>
    public static void Compare(Models.DerroteroDataset table, IEnumerable<(int From, int To, string Bearing, string Distance)> segments)
    {
        foreach (var segment in segments)
        {
            var from = table.Points.FirstOrDefault(p => p.Number == segment.From);
            var to = table.Points.FirstOrDefault(p => p.Number == segment.To);
            var title = $"P{segment.From}–P{segment.To}";
            if (from is null || to is null) { table.Warnings.Add($"{title}: faltan coordenadas para contrastar el tramo."); continue; }
            if (!BearingTraverseService.TryAzimuth(segment.Bearing, out var azimuth)
                || !DerroteroTableReader.TryNumber(segment.Distance, out var distance) || distance <= 0)
            {
                table.Warnings.Add($"{title}: rumbo o distancia ilegibles; contrasta la fila con la imagen.");
                continue;
            }
            var dx = to.EastingMeters - from.EastingMeters;
            var dy = to.NorthingMeters - from.NorthingMeters;
            var pairDistance = Math.Sqrt(dx * dx + dy * dy);
            var radians = azimuth * Math.PI / 180.0;
            var quarterUnits = SurveyTextSyntax.HalfUnit(segment.Distance, 0.5);
            var angleHalfUnit = distance * Math.PI / 648000.0 * 0.5;
            // The tolerance is never below 0.020 m. For a distance written "25.43", the terms are
            // 0.005 + 0.0014 + about 0.00006, where the last is half an arcsecond of sideways
            // shift over 25.43 m (π/648000 is one arcsecond in radians). The 0.020 floor therefore
            // applies.
            var precisionTolerance = Math.Max(0.020, quarterUnits + Math.Sqrt(2.0) * 0.001 + angleHalfUnit);
            var oneLegDistance = Math.Abs(pairDistance - distance);
            // The leg is projected with sine for easting and cosine for northing, which is an
            // azimuth measured from north. The result is the gap between the predicted end point
            // and the actual one.
            var projected = Math.Sqrt(Math.Pow(dx - distance * Math.Sin(radians), 2)
                + Math.Pow(dy - distance * Math.Cos(radians), 2));
            if (oneLegDistance <= precisionTolerance && projected <= precisionTolerance) continue;
            table.Errors.Add($"{title}: coordenadas y rumbo/distancia discrepan {projected:F3} m " +
                $"(tolerancia de redondeo {precisionTolerance:F3} m; distancia por coordenadas {pairDistance:F3} m, indicada {distance:F3} m). " +
                "Revisa los puntos; no es un error de formato.");
        }
        if (table.Warnings.Count > 0 || table.Errors.Count > 0) table.RequiresReview = true;
    }
}
