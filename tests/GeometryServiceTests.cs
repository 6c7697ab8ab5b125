/*
 * Checks boundary equivalence and the conversion from project location to true north. Loop builds
 * a closed list of line curves. Equivalence must hold however the same perimeter is traced. The
 * rotated-location test turns shared-coordinate deltas back into internal project vectors.
 */
using Autodesk.Revit.DB;
using MelteRio.GeoSite.Services;
using Xunit;

namespace MelteRio.Tests;

public class GeometryServiceTests
{
    /// <summary>
    /// Each point is joined to the next one, and the modulo joins the last point back to the first,
    /// so n points give n edges.
    /// </summary>
    static List<Curve> Loop(params XYZ[] p) => p.Select((a, i) => (Curve)Line.CreateBound(a, p[(i + 1) % p.Length])).ToList();

    [Fact]
    public void SamePerimeterFromAnotherStartReversedOrSplitIsEquivalentButARealCornerIsNot()
    {
        XYZ a = new(0, 0, 0), b = new(10, 0, 0), c = new(10, 5, 0), d = new(0, 5, 0);
        var square = Loop(a, b, c, d);
        Assert.True(BoundaryEquivalence.Same(square, Loop(c, d, a, b)));
        Assert.True(BoundaryEquivalence.Same(square, Loop(d, c, b, a)));
        // The point (4,0,0) lies on edge a–b, so splitting that edge keeps the shape. The point
        // (4,1,0) is off the edge, which adds a real corner.
        Assert.True(BoundaryEquivalence.Same(square, Loop(a, new XYZ(4, 0, 0), b, c, d)));
        Assert.False(BoundaryEquivalence.Same(square, Loop(a, new XYZ(4, 1, 0), b, c, d)));
    }

    [Fact]
    public void RotatedLocationGivesTrueNorthAndSharedDeltasBackInProjectAxes()
    {
        var doc = new Document("Project");
        doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(1000, 2000, 0, Math.PI / 2));
        var north = NorthOrientationService.TrueNorthDirection(doc);
        Assert.True(north.IsAlmostEqualTo(new XYZ(1, 0, 0)));
        Assert.Equal(90, NorthOrientationService.AngleInView(north, new View()), 6);
        // 3.048 m is 10 ft. With true north along project +X, a pure northing delta of 3.048 m
        // comes back as the internal vector (10,0,0).
        var delta = SharedCoordinateTransform2D.FromDocument(doc).SharedDeltaMetersToInternalVector(0, 3.048);
        Assert.True(delta.IsAlmostEqualTo(new XYZ(10, 0, 0)));
    }
}
