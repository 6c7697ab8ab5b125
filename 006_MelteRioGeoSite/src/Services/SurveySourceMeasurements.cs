/*
 * Links straight boundary legs to the bearing and distance read from arrival survey table rows,
 * and keeps those links valid across edits. Attach stores a SurveySourceLeg on each start vertex,
 * holding a snapshot of both end coordinates. Restore copies legs back by DisplayId, and
 * CanAssociate checks that a boundary has the same vertices and cyclic order as a source list.
 * Matching returns a stored leg only while its endpoints are unchanged.
 */
using MelteRio.GeoSite.Models;

namespace MelteRio.GeoSite.Services;

public static class SurveySourceMeasurements
{
    public static void Attach(IReadOnlyList<SurveyPoint> points,
        IReadOnlyList<List<string>> arrival)
    {
        // Every leg is cleared first, so a point with no usable row ends up with none.
        foreach (var point in points) point.SourceLeg = null;
        // Rows with fewer than nine cells are ignored. Start and end are found by the labels in
        // the first two cells, the first point with a given label wins, and a later row for the
        // same start overwrites an earlier one.
        foreach (var row in arrival.Where(r => r.Count >= 9))
        {
            var start = points.FirstOrDefault(p => p.DisplayId == ArrivalSurveyTable.Label(row[0]));
            var end = points.FirstOrDefault(p => p.DisplayId == ArrivalSurveyTable.Label(row[1]));
            if (start == null || end == null || start.OutgoingArc != null)
                continue;

            // Non-empty bearing cells are joined with spaces. The bearing text is kept unchanged
            // only if TryAzimuth parses it, and the distance text only if it parses to a value
            // above zero.
            var bearing = string.Join(" ", new[] { row[2], row[3], row[4] }
                .Select(v => v.Trim()).Where(v => v.Length > 0));
            var azimuth = BearingTraverseService.TryAzimuth(bearing, out _) ? bearing : null;
            var distance = DerroteroTableReader.TryNumber(row[5], out var distanceMeters)
                           && distanceMeters > 0 ? row[5].Trim() : null;
            if (azimuth == null && distance == null) continue;
            start.SourceLeg = new SurveySourceLeg(end.DisplayId, start.EastingMeters,
                start.NorthingMeters, end.EastingMeters, end.NorthingMeters, azimuth, distance);
        }
    }

    public static void Restore(IReadOnlyList<SurveyPoint> points,
        IReadOnlyList<SurveyPoint> saved)
    {
        foreach (var point in points)
        {
            var matches = saved.Where(p => p.DisplayId == point.DisplayId).ToList();
            // A label that is missing from saved, or appears there more than once, gives null
            // rather than a guess.
            point.SourceLeg = matches.Count == 1 ? matches[0].SourceLeg : null;
        }
    }

    public static bool CanAssociate(IReadOnlyList<SurveyPoint> boundary, IReadOnlyList<SurveyPoint> source)
    {
        // Arcs on either side rule out the association, since Attach and Matching only keep legs
        // for straight segments.
        if (boundary.Count < 3 || boundary.Count != source.Count || !source.Any(p => p.SourceLeg != null)
            || boundary.Any(p => p.OutgoingArc != null) || source.Any(p => p.OutgoingArc != null))
            return false;
        var ordered = SurveyMath.OrderPoints(source);
        for (var index = 0; index < boundary.Count; index++)
        {
            var expected = boundary[index];
            var at = ordered.Select((p, j) => (Point: p, Index: j))
                .Where(p => p.Point.DisplayId == expected.DisplayId
                            && Math.Abs(p.Point.EastingMeters - expected.EastingMeters) <= 1e-6
                            && Math.Abs(p.Point.NorthingMeters - expected.NorthingMeters) <= 1e-6).ToList();
            // Each boundary vertex needs exactly one source point with the same label and
            // coordinates within 1e-6, and the next source point must carry the next boundary
            // label. Boundary P2,P3,P1 passes against ordered P1,P2,P3, but the reversed order
            // fails.
            if (at.Count != 1 || ordered[(at[0].Index + 1) % ordered.Count].DisplayId
                != boundary[(index + 1) % boundary.Count].DisplayId) return false;
        }
        return true;
    }

    public static SurveySourceLeg Matching(SurveyPoint start, SurveyPoint end)
    {
        bool Same(double a, double b) => Math.Abs(a - b) <= 1e-6;
        var leg = start.SourceLeg;
        // If either endpoint has moved or the successor label differs, the stored measurement no
        // longer applies and null is returned.
        return leg != null && start.OutgoingArc == null && end.DisplayId == leg.EndLabel
            && Same(start.EastingMeters, leg.StartEast) && Same(start.NorthingMeters, leg.StartNorth)
            && Same(end.EastingMeters, leg.EndEast) && Same(end.NorthingMeters, leg.EndNorth)
            ? leg : null;
    }
}
