// Stand-in for the Revit API (Autodesk.Revit.DB): geometry with its plain math, units and project location, not Revit.
namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; } public double Y { get; } public double Z { get; }
        public static XYZ Zero { get; } = new(0, 0, 0);
        public static XYZ BasisX { get; } = new(1, 0, 0);
        public static XYZ BasisY { get; } = new(0, 1, 0);
        public static XYZ BasisZ { get; } = new(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator *(double k, XYZ a) => a * k;
        public static XYZ operator /(XYZ a, double k) => new(a.X / k, a.Y / k, a.Z / k);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public XYZ Normalize() => GetLength() is var l && l > 0 ? this / l : Zero;
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public abstract class GeometryObject { }

    /// <summary>What an element's geometry holds: here its curves.</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) => this.objects = objects.ToList();
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        readonly GeometryElement geometry;
        internal GeometryInstance(GeometryElement geometry, Transform transform) { this.geometry = geometry; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => geometry;
        public GeometryElement GetInstanceGeometry() => new(geometry.OfType<Curve>().Select(c => c.CreateTransformed(Transform)));
    }
    public class Edge : GeometryObject { readonly Curve curve; internal Edge(Curve curve) => this.curve = curve; public Curve AsCurve() => curve; }
    public class PlanarFace : GeometryObject { public XYZ FaceNormal { get; init; } = XYZ.BasisZ; }

    public class Options { public bool IncludeNonVisibleObjects { get; set; } public bool ComputeReferences { get; set; } public View? View { get; set; } }

    /// <summary>An affine map: a point goes to Origin + BasisX*x + BasisY*y + BasisZ*z.</summary>
    public class Transform
    {
        public XYZ Origin { get; init; } = XYZ.Zero;
        public XYZ BasisX { get; init; } = XYZ.BasisX;
        public XYZ BasisY { get; init; } = XYZ.BasisY;
        public XYZ BasisZ { get; init; } = XYZ.BasisZ;
        public static Transform Identity => new();
        public static Transform CreateTranslation(XYZ vector) => new() { Origin = vector };
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        /// <summary>This map after the other: first other, then this.</summary>
        public Transform Multiply(Transform other) => new() { Origin = OfPoint(other.Origin), BasisX = OfVector(other.BasisX), BasisY = OfVector(other.BasisY), BasisZ = OfVector(other.BasisZ) };
        public Transform Inverse
        {
            get
            {
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                double det = a.DotProduct(b.CrossProduct(c));
                XYZ r0 = b.CrossProduct(c) / det, r1 = c.CrossProduct(a) / det, r2 = a.CrossProduct(b) / det;
                var inverse = new Transform { BasisX = new(r0.X, r1.X, r2.X), BasisY = new(r0.Y, r1.Y, r2.Y), BasisZ = new(r0.Z, r1.Z, r2.Z) };
                return new() { BasisX = inverse.BasisX, BasisY = inverse.BasisY, BasisZ = inverse.BasisZ, Origin = -inverse.OfVector(Origin) };
            }
        }
    }

    /// <summary>Curves joined end to start.</summary>
    public class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> curves = new();
        public static CurveLoop Create(IList<Curve> curves) { var loop = new CurveLoop(); foreach (var c in curves) loop.Append(c); return loop; }
        public void Append(Curve curve)
        {
            if (curves.Count > 0 && curves[^1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > 1e-6) throw new ArgumentException("The curve does not start where the loop ends.");
            curves.Add(curve);
        }
        public bool IsOpen() => curves.Count == 0 || curves[^1].GetEndPoint(1).DistanceTo(curves[0].GetEndPoint(0)) > 1e-6;
        /// <summary>True when every end point and arc lies in one plane.</summary>
        public bool HasPlane()
        {
            var points = curves.SelectMany(c => new[] { c.GetEndPoint(0), c.Evaluate(0.5, true) }).ToList();
            if (points.Count < 3) return false;
            var normal = points.Skip(1).SelectMany(a => points.Select(b => (a - points[0]).CrossProduct(b - points[0]))).MaxBy(n => n.GetLength())!;
            if (normal.GetLength() < 1e-12) return false;
            normal = normal.Normalize();
            return points.All(p => Math.Abs((p - points[0]).DotProduct(normal)) < 1e-6) &&
                curves.OfType<Arc>().All(a => a.Normal.CrossProduct(normal).GetLength() < 1e-6);
        }
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Curve : GeometryObject
    {
        /// <summary>The element whose geometry a curve is, for the references to its ends.</summary>
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Curve, Element> Owners = new();
        public Reference? GetEndPointReference(int index) => Owners.TryGetValue(this, out var owner) ? new Reference(owner) { GlobalPoint = GetEndPoint(index) } : null;
        public abstract Curve CreateTransformed(Transform transform);
        /// <summary>Points along the curve: its ends for a line, every 1/64 of the sweep for an arc.</summary>
        public IList<XYZ> Tessellate() => Enumerable.Range(0, this is Arc ? 65 : 2).Select(i => Evaluate(i / (this is Arc ? 64.0 : 1.0), true)).ToList();
        /// <summary>Distance from the point to the nearest point of the curve.</summary>
        public double Distance(XYZ point) => Enumerable.Range(0, 1025).Select(i => Evaluate(i / 1024.0, true)).Min(p => p.DistanceTo(point)) is var sampled && this is Line line
            ? Math.Min(sampled, point.DistanceTo(line.Origin + line.Direction * Math.Clamp((point - line.Origin).DotProduct(line.Direction), 0, line.Length)))
            : sampled;
        public bool IsBound { get; protected init; } = true;
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        /// <summary>Point at a parameter; normalized runs 0..1 from the start to the end.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateReversed();
    }

    public class Line : Curve
    {
        readonly XYZ start, end;
        Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
        /// <summary>
        /// This stub rejects only ends closer than 1e-9 feet, while Revit rejects any line shorter
        /// than the application's short-curve tolerance.
        /// </summary>
        public static Line CreateBound(XYZ start, XYZ end) =>
            start.DistanceTo(end) < 1e-9 ? throw new ArgumentException("Curve length is too small.") : new(start, end);
        /// <summary>
        /// An unbound line in this stub still answers GetEndPoint, Length and Evaluate as if it ran
        /// one foot along the direction, unlike Revit, which throws when asked for an end point of
        /// an unbound curve.
        /// </summary>
        public static Line CreateUnbound(XYZ origin, XYZ direction) => new(origin, origin + direction.Normalize()) { IsBound = false };
        public XYZ Origin => start;
        public XYZ Direction => (end - start).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
        public override double Length => start.DistanceTo(end);
        public override XYZ Evaluate(double parameter, bool normalized) => start + (end - start) * (normalized ? parameter : parameter / Length);
        public override Curve CreateReversed() => new Line(end, start);
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(start), transform.OfPoint(end));
    }

    public class Arc : Curve
    {
        readonly double startAngle, endAngle;
        Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        { Center = center; Radius = radius; this.startAngle = startAngle; this.endAngle = endAngle; XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize(); }
        public XYZ Center { get; } public double Radius { get; } public XYZ XDirection { get; } public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) => new(center, radius, startAngle, endAngle, xAxis, yAxis);
        /// <summary>The arc from start to end that passes through pointOnArc.</summary>
        public static Arc Create(XYZ start, XYZ end, XYZ pointOnArc)
        {
            XYZ a = pointOnArc - start, b = end - start, n = a.CrossProduct(b);
            if (n.GetLength() < 1e-12) throw new ArgumentException("The points are collinear.");
            var center = start + (n.CrossProduct(a) * b.DotProduct(b) + b.CrossProduct(n) * a.DotProduct(a)) / (2 * n.DotProduct(n));
            var x = (start - center).Normalize(); var y = n.Normalize().CrossProduct(x);
            var e = end - center; var angle = Math.Atan2(e.DotProduct(y), e.DotProduct(x));
            return new(center, start.DistanceTo(center), 0, angle <= 0 ? angle + 2 * Math.PI : angle, x, y);
        }
        public override XYZ GetEndPoint(int index) => Evaluate(index == 0 ? 0 : 1, true);
        public override double Length => Radius * (endAngle - startAngle);
        /// <summary>The point (Origin), first derivative (BasisX) and second derivative (BasisY) at a parameter.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double sweep = endAngle - startAngle, angle = normalized ? startAngle + sweep * parameter : parameter, k = normalized ? sweep : 1;
            XYZ radial = XDirection * Math.Cos(angle) + YDirection * Math.Sin(angle), tangent = YDirection * Math.Cos(angle) - XDirection * Math.Sin(angle);
            return new() { Origin = Center + radial * Radius, BasisX = tangent * (Radius * k), BasisY = -radial * (Radius * k * k), BasisZ = Normal };
        }
        public override XYZ Evaluate(double parameter, bool normalized)
        {
            var angle = normalized ? startAngle + (endAngle - startAngle) * parameter : parameter;
            return Center + XDirection * (Radius * Math.Cos(angle)) + YDirection * (Radius * Math.Sin(angle));
        }
        public override Curve CreateReversed() => new Arc(Center, Radius, -endAngle, -startAngle, XDirection, -YDirection);
        /// <summary>
        /// The radius is kept unchanged, so a transform that scales gives an arc of the old size in
        /// this stub, whereas Revit scales the radius with the map.
        /// </summary>
        public override Curve CreateTransformed(Transform transform) =>
            new Arc(transform.OfPoint(Center), Radius, startAngle, endAngle, transform.OfVector(XDirection), transform.OfVector(YDirection));
        /// <summary>The arc's share of a loop's area: its chord term plus the swept sector, signed by its turn about Z.</summary>
        internal double AreaTerm()
        {
            XYZ s = GetEndPoint(0), e = GetEndPoint(1);
            return (Center.X * (e.Y - s.Y) - Center.Y * (e.X - s.X) + Radius * Radius * Math.Sign(Normal.Z) * (endAngle - startAngle)) / 2;
        }
    }

    public enum ViewType { Undefined, FloorPlan, AreaPlan, EngineeringPlan, ProjectPlan, DraftingView }

    public partial class View : Element
    {
        readonly Dictionary<ElementId, OverrideGraphicSettings> overrides = new();
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public ViewType ViewType { get; init; }
        public int Scale { get; set; } = 100;
        public bool AreGraphicsOverridesAllowed() => ViewType != ViewType.Undefined;
        public OverrideGraphicSettings GetElementOverrides(ElementId id) => overrides.TryGetValue(id, out var found) ? found.Copy() : new();
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings) => overrides[id] = settings.Copy();
    }
    public partial class ViewPlan : View { public ViewPlan() => ViewType = ViewType.FloorPlan; }
    public partial class ViewDrafting : View { public ViewDrafting() => ViewType = ViewType.DraftingView; }

    public class ForgeTypeId { internal ForgeTypeId(double metersPerUnit, int power = 1) { MetersPerUnit = metersPerUnit; Power = power; } internal double MetersPerUnit { get; } internal int Power { get; } }
    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new(1);
        public static ForgeTypeId Millimeters { get; } = new(0.001);
        public static ForgeTypeId SquareMeters { get; } = new(1, 2);
    }
    /// <summary>Internal length is decimal feet (0.3048 m); square units convert by the square.</summary>
    public static class UnitUtils
    {
        static double Factor(ForgeTypeId unit) => Math.Pow(0.3048 / unit.MetersPerUnit, unit.Power);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / Factor(unit);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * Factor(unit);
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle) { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle; }
        public double EastWest { get; } public double NorthSouth { get; } public double Elevation { get; } public double Angle { get; }
    }
    /// <summary>Shared coordinates of a point: the point turned by Angle (counter-clockwise) and moved by the position at the origin.</summary>
    public class ProjectLocation : Element
    {
        ProjectPosition origin = new(0, 0, 0, 0);
        static (double East, double North) Turn(XYZ point, double angle) =>
            (point.X * Math.Cos(angle) - point.Y * Math.Sin(angle), point.X * Math.Sin(angle) + point.Y * Math.Cos(angle));
        /// <summary>The property lines that bound the project.</summary>
        public ICollection<ElementId> GetBoundaryLines(ViewType viewType) => Document.Elements.OfType<PropertyLine>().Select(l => l.Id).ToList();
        public ProjectPosition GetProjectPosition(XYZ point)
        {
            var (east, north) = Turn(point, origin.Angle);
            return new(origin.EastWest + east, origin.NorthSouth + north, origin.Elevation + point.Z, origin.Angle);
        }
        public void SetProjectPosition(XYZ point, ProjectPosition position)
        {
            var (east, north) = Turn(point, position.Angle);
            origin = new(position.EastWest - east, position.NorthSouth - north, position.Elevation - point.Z, position.Angle);
        }
    }
}
