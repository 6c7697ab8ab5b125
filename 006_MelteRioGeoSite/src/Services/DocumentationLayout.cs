namespace MelteRio.GeoSite.Services;

/// <summary>Plane geometry of the documentation layout, in view paper units.</summary>
public static class DocumentationLayout
{
    public readonly record struct Point(double X, double Y)
    {
        public double Length => Math.Sqrt(X * X + Y * Y);
        public static Point operator +(Point a, Point b) => new(a.X + b.X, a.Y + b.Y);
        public static Point operator -(Point a, Point b) => new(a.X - b.X, a.Y - b.Y);
        public static Point operator *(Point a, double k) => new(a.X * k, a.Y * k);
        public static Point operator *(double k, Point a) => new(a.X * k, a.Y * k);
    }

    public readonly record struct Box(double Left, double Bottom, double Right, double Top)
    {
        public Box Expand(double margin) => new(Left - margin, Bottom - margin, Right + margin, Top + margin);
        /// <summary>True when the insides meet; boxes that only touch do not overlap.</summary>
        public bool Overlaps(Box other) => Left < other.Right && other.Left < Right && Bottom < other.Top && other.Bottom < Top;
        /// <summary>True when the boxes share any point, touching edges included.</summary>
        public bool Intersects(Box other) => Left <= other.Right && other.Left <= Right && Bottom <= other.Top && other.Bottom <= Top;
        public IEnumerable<Point> Corners => [new(Left, Bottom), new(Right, Bottom), new(Right, Top), new(Left, Top)];
    }

    public readonly record struct Segment(Point A, Point B)
    {
        public Point Middle => (A + B) * 0.5;
    }

    /// <summary>True when the point lies inside the closed polygon (even-odd rule).</summary>
    public static bool Contains(IReadOnlyList<Point> polygon, Point point)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            if ((polygon[i].Y > point.Y) != (polygon[j].Y > point.Y) &&
                point.X < polygon[j].X + (point.Y - polygon[j].Y) * (polygon[i].X - polygon[j].X) / (polygon[i].Y - polygon[j].Y))
                inside = !inside;
        return inside;
    }

    /// <summary>True when the segment runs inside the polygon or crosses its outline.</summary>
    public static bool Hits(IReadOnlyList<Point> polygon, Point from, Point to) =>
        Contains(polygon, from) || Contains(polygon, to) ||
        polygon.Select((p, i) => (p, polygon[(i + 1) % polygon.Count])).Any(edge => SegmentsCross(from, to, edge.Item1, edge.Item2));

    /// <summary>The area centroid of a simple polygon; the mean of its vertices when it has no area.</summary>
    public static Point Centroid(IReadOnlyList<Point> polygon)
    {
        double area = 0, x = 0, y = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            Point a = polygon[i], b = polygon[(i + 1) % polygon.Count];
            double cross = a.X * b.Y - b.X * a.Y;
            area += cross; x += (a.X + b.X) * cross; y += (a.Y + b.Y) * cross;
        }
        return Math.Abs(area) < 1e-12
            ? new(polygon.Average(p => p.X), polygon.Average(p => p.Y))
            : new(x / (3 * area), y / (3 * area));
    }

    /// <summary>True when some part of the segment runs inside the box (its edges alone do not count).</summary>
    public static bool SegmentHitsBox(Point from, Point to, Box box)
    {
        double enter = 0, leave = 1;
        bool Clip(double start, double delta, double low, double high)
        {
            if (Math.Abs(delta) < 1e-12) return low < start && start < high;
            double a = (low - start) / delta, b = (high - start) / delta;
            enter = Math.Max(enter, Math.Min(a, b));
            leave = Math.Min(leave, Math.Max(a, b));
            return enter < leave;
        }
        return Clip(from.X, to.X - from.X, box.Left, box.Right) && Clip(from.Y, to.Y - from.Y, box.Bottom, box.Top);
    }

    /// <summary>True when the two segments cross at a point inside both; a shared or touching end does not count.</summary>
    public static bool SegmentsCross(Point a, Point b, Point c, Point d)
    {
        static double Side(Point from, Point to, Point p) => (to.X - from.X) * (p.Y - from.Y) - (to.Y - from.Y) * (p.X - from.X);
        return Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0;
    }
}

/// <summary>Clearance between two boxes.</summary>
public static class LineBoundaryClearance
{
    /// <summary>True when the boxes come closer than the clearance.</summary>
    public static bool Hits(DocumentationLayout.Box a, DocumentationLayout.Box b, double clearance) => a.Expand(clearance).Overlaps(b);
}
