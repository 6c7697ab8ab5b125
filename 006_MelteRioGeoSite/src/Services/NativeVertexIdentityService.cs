/*
 * Records which surveyed point sits at which vertex of a property line, storing JSON in an
 * extensible-storage entity on the line, and rebuilds survey points from it later. Capture matches
 * every survey point to exactly one boundary start point by project coordinates and saves number,
 * sequence, model position, arc centre number and label. Read finds the single cyclic ordering of
 * the current vertices that best fits the saved positions. It returns points with coordinates
 * taken from the current project location, plus arcs taken from the boundary curves. Both give up
 * quietly, without writing and returning null respectively, when no match is unambiguous.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Text.Json;
using MelteRio.GeoSite.Models;
namespace MelteRio.GeoSite.Services;

internal static class NativeVertexIdentityService
{
    private static readonly Guid Id = new("C510D065-873A-4A9A-A98C-0C4F5CA30519");
    /// <summary>
    /// X, Y and Z are model coordinates in Revit internal units, taken directly from the boundary
    /// point.
    /// </summary>
    private sealed record Vertex(int Number, int Sequence, double X, double Y, double Z, int? CenterNumber, string? Label = null);

    /// <summary>
    /// Reuses the schema once it is registered in the session; otherwise it builds one with a
    /// single public string field.
    /// </summary>
    private static Schema DataSchema
    {
        get
        {
            if (Schema.Lookup(Id) is { } existing) return existing;
            var builder = new SchemaBuilder(Id);
            builder.SetSchemaName("MelteRioGeoSiteVertexIdentity");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Vertices", typeof(string));
            return builder.Finish();
        }
    }

    private static double M(double value) => UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);

    /// <summary>
    /// Writes only inside an open transaction. Each boundary curve's start point counts as one
    /// vertex, and Single throws unless the boundary has exactly one loop.
    /// </summary>
    internal static void Capture(PropertyLine line, IReadOnlyList<SurveyPoint> source)
    {
        var doc = line.Document;
        if (!doc.IsModifiable) return;
        var native = RevitCompatibility.GetBoundary(line).Single().Select(c => c.GetEndPoint(0)).ToList();
        if (native.Count != source.Count) return;
        var saved = new List<Vertex>();
        var used = new HashSet<int>();
        foreach (var point in source)
        {
            // Both easting and northing must agree within 0.0001 m (0.1 mm).
            var matches = native.Select((p, i) => (Point: p, Index: i, Project: doc.ActiveProjectLocation.GetProjectPosition(p)))
                .Where(p => Math.Abs(M(p.Project.EastWest)-point.EastingMeters)<.0001 && Math.Abs(M(p.Project.NorthSouth)-point.NorthingMeters)<.0001)
                .ToList();
            // An ambiguous match, or a vertex already claimed by an earlier point, aborts the
            // whole capture without writing anything.
            if (matches.Count != 1 || !used.Add(matches[0].Index)) return;
            var p = matches[0].Point;
            saved.Add(new Vertex(point.Number, point.Sequence, p.X, p.Y, p.Z, point.OutgoingArc?.CenterPointNumber, point.Label));
        }
        var json = JsonSerializer.Serialize(saved);
        var schema = DataSchema;
        var existing = line.GetEntity(schema);
        // Skips rewriting identical JSON so an unchanged line is not modified again.
        if (existing.IsValid() && existing.Get<string>(schema.GetField("Vertices")) == json) return;
        var entity = new Entity(schema);
        entity.Set(schema.GetField("Vertices"), json);
        line.SetEntity(entity);
    }

    internal static List<SurveyPoint>? Read(PropertyLine line)
    {
        var schema = Schema.Lookup(Id);
        if (schema is null) return null;
        var entity = line.GetEntity(schema);
        if (!entity.IsValid()) return null;
        var saved = JsonSerializer.Deserialize<List<Vertex>>(entity.Get<string>(schema.GetField("Vertices")));
        if (saved is null) return null;
        var boundary = RevitCompatibility.GetBoundary(line).Single().ToList();
        var native = boundary.Select(c => c.GetEndPoint(0)).ToList();
        int n = native.Count;
        // Fewer than three vertices, or a vertex count different from the saved count, cannot be
        // remapped.
        if (saved.Count != n || n < 3) return null;
        // This tolerance is in internal units.
        const double tolerance = .00001;
        double distance(int i, int j) => new XYZ(saved[i].X, saved[i].Y, saved[i].Z).DistanceTo(native[j]);
        // Builds 2n candidate orderings: every starting vertex in both directions. Adding n*n
        // keeps the modulo non-negative; for n=4, start 0, step -1 and i=3, this gives (0-3+16)%4
        // = 1.
        var candidates = Enumerable.Range(0, n).SelectMany(start => new[] { 1, -1 }.Select(step => Enumerable.Range(0, n).Select(i => (start + step * i + n * n) % n).ToArray()))
            .Select(indices => new { indices, matches = Enumerable.Range(0, n).Count(i => distance(i, indices[i]) < tolerance) })
            .ToList();
        int best = candidates.Max(a => a.matches);
        var winners = candidates.Where(a => a.matches == best).ToList();
        // Allows one vertex to have moved, but the best ordering must be unique; ties return null.
        if (best < n - 1 || winners.Count != 1) return null;
        var indices = winners[0].indices;
        var doc = line.Document;
        var result = saved.Select((p, i) =>
        {
            // Coordinates come from the current vertex, so a moved vertex reports its new position
            // rather than the saved one.
            var project = doc.ActiveProjectLocation.GetProjectPosition(native[indices[i]]);
            return new SurveyPoint { Number = p.Number, Label = p.Label, Sequence = p.Sequence, EastingMeters = M(project.EastWest), NorthingMeters = M(project.NorthSouth) };
        }).ToList();
        for (int j = 0; j < n; j++)
        {
            var a = native[indices[j]];
            var b = native[indices[(j + 1) % n]];
            // Finds the curve joining vertex j to j+1 in either direction; straight edges are
            // skipped, and Single throws unless exactly one curve matches.
            if (boundary.Single(c => (c.GetEndPoint(0).DistanceTo(a) < tolerance && c.GetEndPoint(1).DistanceTo(b) < tolerance) || (c.GetEndPoint(1).DistanceTo(a) < tolerance && c.GetEndPoint(0).DistanceTo(b) < tolerance)) is not Arc arc) continue;
            var center = doc.ActiveProjectLocation.GetProjectPosition(arc.Center);
            // When the arc runs from b back to a, the sign test on the normal is inverted so
            // Clockwise is always read from a toward b.
            bool ascending = arc.GetEndPoint(0).DistanceTo(a) < tolerance;
            result[j].OutgoingArc = new SurveyArc
            {
                EndPointNumber = result[(j + 1) % n].Number,
                CenterPointNumber = saved[j].CenterNumber,
                CenterEastingMeters = M(center.EastWest),
                CenterNorthingMeters = M(center.NorthSouth),
                ReportedRadiusMeters = M(arc.Radius),
                ReportedLengthMeters = M(arc.Length),
                Clockwise = ascending ? arc.Normal.Z < 0 : arc.Normal.Z > 0
            };
        }
        return result;
    }
}
