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

    public readonly record struct Box(double Left, double Bottom, double Right, double Top);
}
