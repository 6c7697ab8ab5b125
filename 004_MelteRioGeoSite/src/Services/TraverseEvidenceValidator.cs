/*
 * Checks each declared segment against the table's point coordinates. A missing endpoint or an
 * unreadable bearing or distance adds a warning and skips the segment. A coordinate vector that
 * departs from the declared azimuth and distance by more than a rounding tolerance adds an error.
 * Any warning or error in the table, earlier ones included, sets the review flag.
 */
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

internal static class TraverseEvidenceValidator
{
    public static void Compare(DerroteroDataset table,
        IEnumerable<(int Start, int End, string Bearing, string Distance)> segments)
    {
        foreach (var segment in segments)
        {
            // When point numbers repeat, the first matching point is used.
            var a = table.Points.FirstOrDefault(p => p.Number == segment.Start);
            var b = table.Points.FirstOrDefault(p => p.Number == segment.End);
            var label = $"P{segment.Start}–P{segment.End}";
            if (a is null || b is null)
            {
                table.Warnings.Add($"{label}: faltan coordenadas para contrastar el tramo.");
                continue;
            }
            var declaredBearingOk = BearingTraverseService.TryAzimuth(segment.Bearing, out var declaredAzimuth);
            var declaredDistanceOk = DerroteroTableReader.TryNumber(segment.Distance, out var declaredDistance) && declaredDistance > 0.0;
            if (!declaredBearingOk || !declaredDistanceOk)
            {
                table.Warnings.Add($"{label}: rumbo o distancia ilegibles; contrasta la fila con la imagen.");
                continue;
            }
            var dEast = b.EastingMeters - a.EastingMeters;
            var dNorth = b.NorthingMeters - a.NorthingMeters;
            var derivedDistance = Math.Sqrt(dEast * dEast + dNorth * dNorth);
            // Azimuth is in degrees; east uses its sine and north its cosine, so it runs clockwise
            // from north.
            var az = declaredAzimuth * Math.PI / 180.0;
            // The coordinate vector and the declared azimuth-distance vector must close within
            // half a visible unit of the distance, √2×1 mm of coordinate rounding and half an
            // arc second of bearing.
            var distanceHalfUnit = SurveyTextSyntax.HalfUnit(segment.Distance, fallback: 0.5);
            var point001 = 0.001;
            // Ground length of one arc second at the declared distance, about 0.00048 m per 100 m.
            var arcSecond = declaredDistance * Math.PI / (180.0 * 3600.0);
            // Example: "25.37" gives 0.005 + 0.0014 + a tiny arc term, so the 0.02 m floor
            // applies; "25" uses the 0.5 fallback, about 0.501 m.
            var tolerance = Math.Max(0.02,
                distanceHalfUnit + Math.Sqrt(2.0) * point001 + 0.5 * arcSecond);
            var closure = Math.Sqrt(
                Math.Pow(dEast - declaredDistance * Math.Sin(az), 2.0) +
                Math.Pow(dNorth - declaredDistance * Math.Cos(az), 2.0));
            // The length difference and the vector closure are both held to the same tolerance,
            // and either one failing records an error.
            if (Math.Abs(derivedDistance - declaredDistance) > tolerance ||
                closure > tolerance)
                table.Errors.Add(
                    $"{label}: coordenadas y rumbo/distancia discrepan {closure:F3} m " +
                    $"(tolerancia de redondeo {tolerance:F3} m; distancia por coordenadas " +
                    $"{derivedDistance:F3} m, indicada {declaredDistance:F3} m). " +
                    "Revisa los puntos; no es un error de formato.");
        }
        if (table.Warnings.Count > 0 || table.Errors.Count > 0)
            table.RequiresReview = true;
    }
}
