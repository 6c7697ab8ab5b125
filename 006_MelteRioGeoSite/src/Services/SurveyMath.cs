/*
 * Validates and measures a closed survey boundary given as an ordered list of east/north vertices,
 * where the last vertex joins back to the first. Validate runs its checks in a fixed order: count,
 * numbers, finite coordinates, duplicates, leg length, self-crossing and area. When any vertex has
 * an outgoing arc, Validate instead checks the points returned by SurveyArcMath.Sample. Perimeter
 * and area resolve arc legs through SurveyArcMath.Resolve, so callers should pass points already
 * in boundary order, for example from OrderPoints.
 */
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

public static class SurveyMath
{
    /// <summary>
    /// Points with a positive Sequence sort by it and the others by Number; OrderBy is stable, so
    /// ties keep their input order.
    /// </summary>
    public static List<SurveyPoint> OrderPoints(IEnumerable<SurveyPoint> points)
        => points.OrderBy(p => p.Sequence > 0 ? p.Sequence : p.Number).ToList();

    public static void Validate(IReadOnlyList<SurveyPoint> points)
    {
        if (points.Count < 3) throw new InvalidOperationException("Se requieren al menos 3 vértices.");
        foreach (var point in points)
        {
            if (point.Number <= 0) throw new InvalidOperationException("El número de cada punto debe ser mayor que cero.");
            if (!double.IsFinite(point.EastingMeters) || !double.IsFinite(point.NorthingMeters))
                throw new InvalidOperationException($"P{point.Number}: Este y Norte deben ser números finitos.");
        }

        // When arcs are present, the arc vertices themselves get only the number, coordinate and
        // duplicate checks. The leg, crossing and area checks then apply to the sampled outline in
        // the recursive call.
        if (points.Any(p => p.OutgoingArc != null))
        {
            if (points.Select(p => p.Number).Distinct().Count() != points.Count)
                throw new InvalidOperationException("Hay números de punto repetidos.");

            Validate(SurveyArcMath.Sample(points));
            return;
        }

        if (points.Select(p => p.Number).Distinct().Count() != points.Count)
            throw new InvalidOperationException("Hay números de punto repetidos.");

        // The loop includes the closing leg from the last vertex back to the first. Legs shorter
        // than a millimetre are rejected, so the crossing test never receives a degenerate
        // segment.
        for (var index = 0; index < points.Count; index++)
        {
            var start = points[index];
            var end = points[(index + 1) % points.Count];
            var length = DistanceMeters(start, end);
            if (!double.IsFinite(length)) throw new InvalidOperationException("El derrotero contiene valores fuera del rango calculable.");
            if (length < 0.001)
                throw new InvalidOperationException($"Los puntos P{start.Number} y P{end.Number} son coincidentes o están demasiado próximos.");
        }

        for (var first = 0; first < points.Count; first++)
            for (var second = first + 1; second < points.Count; second++)
            {
                // Neighbouring legs share a vertex and would always report touching, so they are
                // skipped, including the pair formed by the last and first legs. With 4 points,
                // only the pairs (0,2) and (1,3) are tested.
                if (second == first + 1 || first == 0 && second == points.Count - 1) continue;
                if (SegmentsIntersect(points[first], points[(first + 1) % points.Count], points[second], points[(second + 1) % points.Count]))
                    throw new InvalidOperationException($"El contorno se cruza o se toca entre los segmentos P{points[first].Number}–P{points[(first + 1) % points.Count].Number} " +
                                                        $"y P{points[second].Number}–P{points[(second + 1) % points.Count].Number}.");
            }

        var area = AreaSquareMeters(points);
        if (!double.IsFinite(area) || !double.IsFinite(PerimeterMeters(points)))
            throw new InvalidOperationException("El área o perímetro supera el rango calculable.");
        // The absolute area is compared, so either winding order passes.
        if (area < 0.01) throw new InvalidOperationException("El polígono no tiene un área válida.");
    }

    /// <summary>
    /// Returns true for a proper crossing and also when an endpoint lies on the other segment, so
    /// Validate treats touching as a failure.
    /// </summary>
    private static bool SegmentsIntersect(SurveyPoint a, SurveyPoint b, SurveyPoint c, SurveyPoint d)
    {
        int Side(SurveyPoint start, SurveyPoint end, SurveyPoint point)
        {
            var cross = (end.EastingMeters - start.EastingMeters) * (point.NorthingMeters - start.NorthingMeters)
                        - (end.NorthingMeters - start.NorthingMeters) * (point.EastingMeters - start.EastingMeters);
            // The cross product equals the segment length times the point's perpendicular distance
            // from the line. Scaling the tolerance by 1e-6 times the length therefore treats
            // points within about a micrometre of the line as collinear.
            var tolerance = 1e-6 * Math.Sqrt(Math.Pow(end.EastingMeters - start.EastingMeters, 2) + Math.Pow(end.NorthingMeters - start.NorthingMeters, 2));
            return Math.Abs(cross) <= tolerance ? 0 : Math.Sign(cross);
        }
        bool OnSegment(SurveyPoint start, SurveyPoint end, SurveyPoint point)
            => point.EastingMeters >= Math.Min(start.EastingMeters, end.EastingMeters) - 1e-6
               && point.EastingMeters <= Math.Max(start.EastingMeters, end.EastingMeters) + 1e-6
               && point.NorthingMeters >= Math.Min(start.NorthingMeters, end.NorthingMeters) - 1e-6
               && point.NorthingMeters <= Math.Max(start.NorthingMeters, end.NorthingMeters) + 1e-6;

        var first = Side(a, b, c);
        var second = Side(a, b, d);
        var third = Side(c, d, a);
        var fourth = Side(c, d, b);
        // Strictly opposite signs on both segments mean the two interiors cross.
        if (first * second < 0 && third * fourth < 0) return true;
        return first == 0 && OnSegment(a, b, c) || second == 0 && OnSegment(a, b, d)
            || third == 0 && OnSegment(c, d, a) || fourth == 0 && OnSegment(c, d, b);
    }

    public static double DistanceMeters(SurveyPoint a, SurveyPoint b)
    {
        var east = b.EastingMeters - a.EastingMeters;
        var north = b.NorthingMeters - a.NorthingMeters;
        return Math.Sqrt(east * east + north * north);
    }

    public static double PerimeterMeters(IReadOnlyList<SurveyPoint> points)
    {
        var perimeter = 0.0;
        // A straight leg adds its chord length; a leg whose start vertex has an OutgoingArc adds
        // the arc length from Resolve instead.
        for (var index = 0; index < points.Count; index++)
            perimeter += points[index].OutgoingArc == null
                ? DistanceMeters(points[index], points[(index + 1) % points.Count])
                : SurveyArcMath.Resolve(points[index], points[(index + 1) % points.Count]).Length;
        return perimeter;
    }

    public static double SignedAreaSquareMeters(IReadOnlyList<SurveyPoint> points)
    {
        // Coordinates are shifted to the first vertex before the shoelace sum, which keeps the
        // products small for large projected coordinates and limits rounding loss.
        var originEast = points[0].EastingMeters;
        var originNorth = points[0].NorthingMeters;
        var twiceArea = 0.0;
        for (var index = 0; index < points.Count; index++)
        {
            var start = points[index];
            var end = points[(index + 1) % points.Count];
            var startEast = start.EastingMeters - originEast;
            var startNorth = start.NorthingMeters - originNorth;
            var endEast = end.EastingMeters - originEast;
            var endNorth = end.NorthingMeters - originNorth;
            // For the square (0,0),(10,0),(10,10),(0,10) the terms are 0, 100, 100 and 0, giving
            // twiceArea 200 and area +100; counterclockwise order gives a positive result.
            twiceArea += startEast * endNorth - endEast * startNorth;
        }
        var area = 0.5 * twiceArea;
        for (var index = 0; index < points.Count; index++)
        {
            if (points[index].OutgoingArc == null) continue;
            var arc = SurveyArcMath.Resolve(points[index], points[(index + 1) % points.Count]);
            // Adds the circular segment between chord and arc, r²(θ − sin θ)/2. Because θ − sin θ
            // has the sign of θ, the sign of Sweep decides whether the term enlarges or reduces
            // the area. For r = 10 and θ = π/2 it adds about 28.54.
            area += 0.5 * arc.Radius * arc.Radius * (arc.Sweep - Math.Sin(arc.Sweep));
        }
        return area;
    }

    public static double AreaSquareMeters(IReadOnlyList<SurveyPoint> points)
        => Math.Abs(SignedAreaSquareMeters(points));
}
