/*
 * Checks the layout services only by their results: which balloon candidates the placement solver
 * keeps at a clearance of 0.1, when bodies, leaders and extra boxes count as meeting, how the
 * polygon helpers treat an L shape, and how a spot coordinate's point name and type behave as its
 * block is refitted and deleted.
 */
using Autodesk.Revit.DB;
using MelteRio.GeoSite.Services;
using Xunit;
using Box = MelteRio.GeoSite.Services.DocumentationLayout.Box;
using Point = MelteRio.GeoSite.Services.DocumentationLayout.Point;

namespace MelteRio.Tests;

public class AnnotationLayoutTests
{
    /// <summary>
    /// Builds a candidate whose target is its name; each pair is one leader segment from its first
    /// point to its second.
    /// </summary>
    static AnnotationPlacementSolver.Candidate<string> Balloon(string name, Box body, double cost, params (Point, Point)[] leaders) =>
        new(name, body, leaders.ToList(), cost);

    /// <summary>
    /// True only when both candidates can be placed, each alone in its slot, so it tells whether
    /// the two may stand together.
    /// </summary>
    static bool Clear(AnnotationPlacementSolver.Candidate<string> a, AnnotationPlacementSolver.Candidate<string> b) =>
        AnnotationPlacementSolver.TrySolve([[a], [b]], 0.1, out _);

    [Fact]
    public void SolverMovesTheBalloonThatEveryOtherChoiceCollidesWith()
    {
        var a1 = Balloon("A1", new(0, 0, 2, 1), 0);
        var a2 = Balloon("A2", new(10, 0, 12, 1), 5);
        var b1 = Balloon("B1", new(1, 0.5, 3, 1.5), 0);
        var b2 = Balloon("B2", new(0, 5, 2, 6), 1, (new Point(1, -3), new Point(1, 5)));
        // A1 meets B1, which shares x 1 to 2 and y 0.5 to 1 with it, and B2, whose leader at x 1
        // runs from y -3 to 5 across it, so a clear layout must pay cost 5 for A2.
        Assert.True(AnnotationPlacementSolver.TrySolve([[a1, a2], [b1, b2]], 0.1, out var result));
        Assert.Equal("A2", result[0].Target);
        // Without a clear search, a leader across a balloon costs less than two balloons on top of each other.
        Assert.Equal(["A1", "B2"], AnnotationPlacementSolver.BestEffort([[a1, a2], [b1, b2]], 0.1).Select(c => c.Target));
    }

    [Fact]
    public void BodiesLeadersAndArrowsConflictOnlyWhenTheyReallyMeet()
    {
        var far = new Box(50, 50, 52, 51);
        // A gap of 0.05 is under the clearance of 0.1; the gap of 0.5 on the next line is not.
        Assert.False(Clear(Balloon("A", new(0, 0, 2, 1), 0), Balloon("B", new(2.05, 0, 4, 1), 0)));
        Assert.True(Clear(Balloon("A", new(0, 0, 2, 1), 0), Balloon("B", new(2.5, 0, 4, 1), 0)));
        // The bodies are far apart, but the leaders cross at (2, 2).
        Assert.False(Clear(Balloon("A", far, 0, (new Point(0, 0), new Point(4, 4))), Balloon("B", new(-20, -20, -18, -19), 0, (new Point(0, 4), new Point(4, 0)))));
        // These leaders only share their end at (0, 0), which the test expects not to conflict.
        Assert.True(Clear(Balloon("A", far, 0, (new Point(0, 0), new Point(4, 4))), Balloon("B", new(-20, -20, -18, -19), 0, (new Point(0, 0), new Point(4, 0)))));
        Assert.False(Clear(new AnnotationPlacementSolver.Candidate<string>("A", new(0, 0, 2, 1), [], 0, new Box(5, 5, 6, 6)), Balloon("B", new(5.5, 5.5, 7, 7), 0)));
        // A slot with no candidates leaves no solution and an empty result.
        Assert.False(AnnotationPlacementSolver.TrySolve([[Balloon("A", new(0, 0, 2, 1), 0)], []], 0.1, out var none));
        Assert.Empty(none);
    }

    [Fact]
    public void PolygonsContainHitAndBalanceAsTheirShapeSays()
    {
        // An L: the notch at the upper right is outside.
        Point[] l = [new(0, 0), new(4, 0), new(4, 2), new(2, 2), new(2, 4), new(0, 4)];
        Assert.True(DocumentationLayout.Contains(l, new Point(1, 3)));
        Assert.False(DocumentationLayout.Contains(l, new Point(3, 3)));
        // The segment from the notch down to (3, 1) crosses the edge at y 2; the one to (5, 3)
        // stays outside.
        Assert.True(DocumentationLayout.Hits(l, new Point(3, 3), new Point(3, 1)));
        Assert.False(DocumentationLayout.Hits(l, new Point(3, 3), new Point(5, 3)));
        // The lower 4 by 2 part (area 8, centre (2, 1)) and the upper 2 by 2 part (area 4, centre
        // (1, 3)) weigh to 20/12, which is 5/3 on each axis.
        var centroid = DocumentationLayout.Centroid(l);
        Assert.Equal(5.0 / 3, centroid.X, 9);
        Assert.Equal(5.0 / 3, centroid.Y, 9);
        // Boxes that only touch along x 1 intersect but do not overlap.
        Assert.True(new Box(0, 0, 1, 1).Intersects(new Box(1, 0, 2, 1)));
        Assert.False(new Box(0, 0, 1, 1).Overlaps(new Box(1, 0, 2, 1)));
        Assert.All(new Box(0, 0, 1, 1).Corners, c => Assert.True(c.X is 0 or 1 && c.Y is 0 or 1));
    }

    [Fact]
    public void CoordinateKeepsItsPointNameAndGetsItsOwnTypeWhenItsBlockIsRefitted()
    {
        var doc = new Document("Project");
        var type = doc.Add(new DimensionType { Name = "3DS_COORD" });
        var spot = doc.Add(new SpotDimension());
        spot.ChangeTypeId(type.Id);
        CoordinateCaptionService.SetPoint(spot, "  P7 - ");
        Assert.Equal("P7 -", CoordinateCaptionService.Prefix(spot));
        Assert.Equal("P7", CoordinateCaptionService.Label(CoordinateCaptionService.Prefix(spot)));

        var view = doc.ActiveView;
        // A block left of the box, at x -1 to -0.5, is expected not to fit; one at 10 to 12 fits,
        // and fitting again adds no second type.
        Assert.False(CoordinateCaptionService.FitNativeBlock(spot, view, new Box(0, 0, 10, 2), new Box(-1, 0, -0.5, 2), new Point(0, -0.3 * 100 / 304.8), 1));
        Assert.True(CoordinateCaptionService.FitNativeBlock(spot, view, new Box(0, 0, 10, 2), new Box(10, 0, 12, 2), new Point(0, 0), 1));
        Assert.True(CoordinateCaptionService.FitNativeBlock(spot, view, new Box(0, 0, 10, 2), new Box(10, 0, 12, 2), new Point(0, 0), 1));
        var own = spot.SpotDimensionType;
        Assert.Equal("3DS_COORD__" + spot.Id.Value, own.Name);
        Assert.Single(doc.Elements.OfType<DimensionType>(), t => t.Name == own.Name);
        Assert.Equal(0, type.get_Parameter((BuiltInParameter)(-1006439)).AsDouble());
        // The expected value traces as 2 × (12 + 100/304.8) / 100, about 0.2466.
        Assert.Equal(2 * (12 + 100 / 304.8) / 100, own.get_Parameter((BuiltInParameter)(-1006439)).AsDouble(), 9);

        CoordinateCaptionService.DeleteWithCaption(doc, spot.Id);
        Assert.False(spot.IsValidObject);
    }
}
