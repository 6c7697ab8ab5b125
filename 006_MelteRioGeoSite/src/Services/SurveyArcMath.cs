/*
 * Circular-arc geometry for survey boundaries in easting and northing meters. FromRadius builds an
 * arc record with center, radius and sense from two points. Resolve checks a point's OutgoingArc
 * against the next point and returns center, radius, start angle and signed sweep. Sample walks
 * the points as a closed ring and densifies each arc. Angles run counterclockwise from east, so a
 * negative sweep is clockwise.
 */
using System.Linq;
namespace MelteRio.GeoSite.Services;
using MelteRio.GeoSite.Models;

public static class SurveyArcMath
{
    /// <summary>
    /// The center sits on the chord's perpendicular bisector at h = √(r² − c²/4), on the left of
    /// a→b when counterclockwise. For a=(0,0), b=(10,0), r=13: h=12 and the center is (5,12),
    /// giving a 45° arc. The arc found this way never exceeds a half circle.
    /// </summary>
    public static SurveyArc FromRadius(SurveyPoint a, SurveyPoint b, double radius, bool clockwise)
    {
        double dx = b.EastingMeters - a.EastingMeters, dy = b.NorthingMeters - a.NorthingMeters;
        double chord = Hypot(dx, dy);
        if (!double.IsFinite(radius) || radius <= 0 || chord < .001 || radius < chord / 2)
            throw new InvalidOperationException("El radio debe ser finito, positivo y al menos la mitad de la cuerda.");
        // Max(0, …) absorbs a tiny negative from rounding when the radius equals half the chord.
        double h = Math.Sqrt(Math.Max(0, radius * radius - chord * chord / 4));
        double sign = clockwise ? -1 : 1;
        return new SurveyArc { EndPointNumber = b.Number, ReportedRadiusMeters = radius, Clockwise = clockwise,
            CenterEastingMeters = (a.EastingMeters + b.EastingMeters) / 2 - sign * dy / chord * h,
            CenterNorthingMeters = (a.NorthingMeters + b.NorthingMeters) / 2 + sign * dx / chord * h };
    }

    /// <summary>
    /// Length is radius times the absolute sweep. At maps fraction 0 to the start point and 1 to
    /// the end point, and the points it returns carry no Number.
    /// </summary>
    public sealed record Geometry(double CenterE, double CenterN, double Radius, double StartAngle, double Sweep)
    {
        public double Length => Radius * Math.Abs(Sweep);
        public SurveyPoint At(double fraction) => new() { EastingMeters = CenterE + Radius * Math.Cos(StartAngle + Sweep * fraction),
            NorthingMeters = CenterN + Radius * Math.Sin(StartAngle + Sweep * fraction) };
    }

    public static Geometry Resolve(SurveyPoint a, SurveyPoint b)
    {
        var arc = a.OutgoingArc ?? throw new InvalidOperationException("El tramo no tiene curva.");
        if (arc.EndPointNumber != b.Number) throw new InvalidOperationException($"P{a.Number}: el extremo de curva no coincide con el siguiente punto del recorrido.");
        double cx = arc.CenterEastingMeters, cy = arc.CenterNorthingMeters;
        if (!double.IsFinite(cx) || !double.IsFinite(cy)) throw new InvalidOperationException("Centro de curva no válido.");
        // Both endpoints must lie within 2 mm of the same distance from the stored center, and a
        // reported radius must match within 2 mm.
        double r1 = Hypot(a.EastingMeters - cx, a.NorthingMeters - cy), r2 = Hypot(b.EastingMeters - cx, b.NorthingMeters - cy);
        if (r1 < .001 || Math.Abs(r1 - r2) > .002) throw new InvalidOperationException($"P{a.Number}→P{b.Number}: los extremos no están al mismo radio del centro (diferencia {Math.Abs(r1 - r2):F4} m).");
        if (arc.ReportedRadiusMeters is { } radius && (!double.IsFinite(radius) || radius <= 0 || Math.Max(Math.Abs(r1 - radius), Math.Abs(r2 - radius)) > .002))
            throw new InvalidOperationException("El radio informado contradice las coordenadas.");
        double chordEast = b.EastingMeters - a.EastingMeters;
        double chordNorth = b.NorthingMeters - a.NorthingMeters;
        double chordLengthSquared = chordEast * chordEast + chordNorth * chordNorth;
        if (chordLengthSquared < 1e-6) throw new InvalidOperationException("Extremos coincidentes de curva.");
        double midE = (a.EastingMeters + b.EastingMeters) / 2, midN = (a.NorthingMeters + b.NorthingMeters) / 2;
        // Projects the center's offset from the chord midpoint onto the chord. Subtracting that
        // projection moves the center onto the bisector, so both endpoints become exactly
        // equidistant within the tolerance.
        double offset = ((cx - midE) * chordEast + (cy - midN) * chordNorth) / chordLengthSquared;
        cx -= offset * chordEast;
        cy -= offset * chordNorth;
        double start = Math.Atan2(a.NorthingMeters - cy, a.EastingMeters - cx);
        // Gives the counterclockwise sweep in [0, 2π). A clockwise arc becomes its negative
        // complement: from angle 0 to π/2 the sweep is π/2 counterclockwise or −3π/2 clockwise.
        double sweep = (Math.Atan2(b.NorthingMeters - cy, b.EastingMeters - cx) - start + 2 * Math.PI) % (2 * Math.PI);
        if (arc.Clockwise) sweep -= 2 * Math.PI;
        // Rejects a zero sweep or a full circle.
        if (Math.Abs(sweep) < 1e-8 || Math.Abs(sweep) > 2 * Math.PI - 1e-8) throw new InvalidOperationException("La curva debe ser un arco acotado.");
        var geometry = new Geometry(cx, cy, Hypot(a.EastingMeters - cx, a.NorthingMeters - cy), start, sweep);
        // A reported arc length must agree within 5 mm.
        if (arc.ReportedLengthMeters is { } length && (!double.IsFinite(length) || length <= 0 || Math.Abs(length - geometry.Length) > .005))
            throw new InvalidOperationException("La longitud de arco informada contradice centro, sentido y extremos.");
        return geometry;
    }

    /// <summary>
    /// The last point links back to the first through the modulo. Each arc gets ceil(|sweep| /
    /// 0.01) divisions, at least 2, so a quarter circle yields 157 interior points. All output
    /// points are renumbered from 1, and Resolve errors propagate.
    /// </summary>
    public static List<SurveyPoint> Sample(IReadOnlyList<SurveyPoint> points)
    {
        var result = new List<SurveyPoint>();
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i]; var b = points[(i + 1) % points.Count];
            result.Add(new SurveyPoint { Number = result.Count + 1, EastingMeters = a.EastingMeters, NorthingMeters = a.NorthingMeters });
            if (a.OutgoingArc == null) continue;
            var g = Resolve(a, b);
            int divisions = Math.Max(2, (int)Math.Ceiling(Math.Abs(g.Sweep) / .01));
            for (int j = 1; j < divisions; j++) { var p = g.At(j / (double)divisions); p.Number = result.Count + 1; result.Add(p); }
        }
        return result;
    }
    static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
}
