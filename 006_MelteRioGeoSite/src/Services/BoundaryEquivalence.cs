using Autodesk.Revit.DB;
namespace MelteRio.GeoSite.Services;
/// <summary>Recognizes the same perimeter independent of its start vertex and orientation.</summary>
public static class BoundaryEquivalence
{
    private const double Tolerance = 0.00001;
    // The same boundary may be stored with more edges than its source polygon
    // when straight segments are split into collinear pieces.
    // Merge only continuous collinear lines so a curve or a real corner is preserved.
    private static List<Curve> Canonical(IReadOnlyList<Curve> curves)
    {
        var current = curves.ToList();
        var merged = true;
        while (merged && current.Count > 3)
        {
            merged = false;
            for (var i = 0; i < current.Count; i++)
            {
                var next = (i + 1) % current.Count;
                if (current[i] is not Line a || current[next] is not Line b) continue;
                var aStart = a.GetEndPoint(0); var aEnd = a.GetEndPoint(1); var bEnd = b.GetEndPoint(1);
                var direction = bEnd - aStart;
                if (direction.GetLength() < Tolerance || aEnd.DistanceTo(b.GetEndPoint(0)) > Tolerance) continue;
                var t = (aEnd - aStart).DotProduct(direction) / direction.DotProduct(direction);
                if (t <= 0 || t >= 1 || aEnd.DistanceTo(aStart + direction * t) > Tolerance) continue;
                current[i] = Line.CreateBound(aStart, bEnd); current.RemoveAt(next); merged = true; break;
            }
        }
        return current;
    }

    public static bool Same(IReadOnlyList<Curve> first, IReadOnlyList<Curve> second)
    {
        var a = Canonical(first); var b = Canonical(second);
        if (a.Count != b.Count || a.Count == 0) return false;
        foreach (var direction in new[] { 1, -1 })
        {
            for (var offset = 0; offset < b.Count; offset++)
            {
                var same = true;
                for (var i = 0; i < a.Count && same; i++)
                {
                    var other = b[(offset + direction * i + b.Count * b.Count) % b.Count];
                    if (a[i].GetType() != other.GetType()) { same = false; break; }
                    foreach (var t in new[] { 0d, .25, .5, .75, 1d })
                        if (a[i].Evaluate(t, true).DistanceTo(other.Evaluate(direction == 1 ? t : 1 - t, true)) > Tolerance) { same = false; break; }
                }
                if (same) return true;
            }
        }
        return false;
    }
}
