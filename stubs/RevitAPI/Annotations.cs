// Stand-in for the Revit API (Autodesk.Revit.DB and .Creation): text notes, tags, spot coordinates, families,
// their instances and detail curves. Not a renderer: a text's extent is its character count times its size
// (0.6 of the size per character, one size per line) on paper, times the view's scale; not Revit.
namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum VerticalTextAlignment { Top, Middle, Bottom }
    public enum TextNoteLeaderTypes { TNLT_STRAIGHT_L, TNLT_STRAIGHT_R, TNLT_ARC_L, TNLT_ARC_R }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
    public enum LeaderEndCondition { Attached, Free }

    /// <summary>Plain text metrics shared by the annotations.</summary>
    static class TextExtent
    {
        internal static double Size(Document document, ElementId type) =>
            document.GetElement(type)?.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble() is > 0 and var size ? size : 2.5 / 304.8;
        internal static int Scale(Document document, ElementId view) => (document.GetElement(view) as View)?.Scale ?? 1;
        /// <summary>Model-space corners of a text block: width and height from the text, placed by its anchor offsets.</summary>
        internal static IEnumerable<XYZ> Corners(XYZ anchor, XYZ baseDirection, XYZ up, double width, double height, double left, double top) =>
            new[] { (left, top), (left + width, top), (left + width, top - height), (left, top - height) }
                .Select(p => anchor + baseDirection * p.Item1 + up * p.Item2);
        internal static (double Width, double Height) Measure(string text, double size) =>
            (Math.Max(1, text.Split('\n').Max(l => l.Length)) * 0.6 * size, text.Split('\n').Length * size);
        internal static XYZ Turn(XYZ point, Line axis, double angle)
        {
            var v = point - axis.Origin; var d = axis.Direction;
            return axis.Origin + v * Math.Cos(angle) + d.CrossProduct(v) * Math.Sin(angle) + d * d.DotProduct(v) * (1 - Math.Cos(angle));
        }
    }

    public class TextNoteOptions(ElementId typeId)
    {
        public ElementId TypeId { get; } = typeId;
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
        public double Rotation { get; set; }
    }

    public class Leader
    {
        internal Leader(bool right) => Right = right;
        internal bool Right { get; }
        internal TextNote Note { get; init; } = null!;
        public XYZ End { get; set; } = XYZ.Zero;
        public XYZ Elbow { get; set; } = XYZ.Zero;
        /// <summary>Where the leader leaves the text: the middle of its left or right side.</summary>
        public XYZ Anchor => Note.SideMiddle(Right);
    }

    public class TextNote : Element
    {
        readonly List<Leader> leaders = new();
        public string Text { get; set; } = "";
        public XYZ Coord { get; set; } = XYZ.Zero;
        public XYZ BaseDirection { get; private set; } = XYZ.BasisX;
        public XYZ UpDirection { get; private set; } = XYZ.BasisY;
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
        double Size => TextExtent.Size(Document, GetTypeId());
        /// <summary>Width and height on paper.</summary>
        public double Width => TextExtent.Measure(Text, Size).Width;
        public double Height => TextExtent.Measure(Text, Size).Height;
        public static TextNote Create(Document document, ElementId view, XYZ position, string text, TextNoteOptions options)
        {
            var owner = (View)document.GetElement(view)!;
            var note = document.Add(new TextNote { OwnerViewId = view, Coord = position, Text = text, HorizontalAlignment = options.HorizontalAlignment, VerticalAlignment = options.VerticalAlignment });
            note.ChangeTypeId(options.TypeId);
            note.BaseDirection = owner.RightDirection * Math.Cos(options.Rotation) + owner.UpDirection * Math.Sin(options.Rotation);
            note.UpDirection = owner.ViewDirection.CrossProduct(note.BaseDirection);
            return note;
        }
        public Leader AddLeader(TextNoteLeaderTypes type)
        {
            // Both arc types give the same plain left or right leader as the straight ones, with
            // End and Elbow starting one scaled text size out from the side (2.5 mm text in a
            // 1:100 view: 2.5 / 304.8 × 100 ≈ 0.82 ft); Revit draws arc leaders as arcs.
            var leader = new Leader(type is TextNoteLeaderTypes.TNLT_STRAIGHT_R or TextNoteLeaderTypes.TNLT_ARC_R) { Note = this };
            leader.End = leader.Elbow = leader.Anchor + BaseDirection * (leader.Right ? 1 : -1) * Size * Scale;
            leaders.Add(leader);
            return leader;
        }
        public void RemoveLeaders() => leaders.Clear();
        int Scale => TextExtent.Scale(Document, OwnerViewId);
        (double Left, double Top) Offsets()
        {
            var (w, h) = TextExtent.Measure(Text, Size);
            double left = HorizontalAlignment switch { HorizontalTextAlignment.Center => -w / 2, HorizontalTextAlignment.Right => -w, _ => 0 };
            double top = VerticalAlignment switch { VerticalTextAlignment.Middle => h / 2, VerticalTextAlignment.Bottom => h, _ => 0 };
            return (left * Scale, top * Scale);
        }
        internal XYZ SideMiddle(bool right)
        {
            var (left, top) = Offsets();
            return Coord + BaseDirection * (right ? left + Width * Scale : left) + UpDirection * (top - Height * Scale / 2);
        }
        IEnumerable<XYZ> Outline()
        {
            var (left, top) = Offsets();
            return TextExtent.Corners(Coord, BaseDirection, UpDirection, Width * Scale, Height * Scale, left, top)
                .Concat(leaders.SelectMany(l => new[] { l.End, l.Elbow }));
        }
        public override BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBoxXYZ.Around(Outline());
        internal override bool Graphical => true;
        internal override void Move(XYZ translation) { Coord += translation; foreach (var l in leaders) { l.End += translation; l.Elbow += translation; } }
        /// <summary>
        /// Rotating turns the anchor point and both directions but leaves each leader's End and
        /// Elbow where they were, unlike Move above and unlike Revit, which carries a note's
        /// leaders round with it.
        /// </summary>
        internal override void Rotate(Line axis, double angle)
        {
            Coord = TextExtent.Turn(Coord, axis, angle);
            BaseDirection = TextExtent.Turn(BaseDirection, Line.CreateUnbound(XYZ.Zero, axis.Direction), angle);
            UpDirection = TextExtent.Turn(UpDirection, Line.CreateUnbound(XYZ.Zero, axis.Direction), angle);
        }
    }

    public class Reference
    {
        public Reference(Element element) => ElementId = element.Id;
        public ElementId ElementId { get; }
        public XYZ? GlobalPoint { get; internal init; }
        public bool EqualTo(Reference other) => ElementId == other.ElementId && Equals(GlobalPoint, other.GlobalPoint);
    }

    public abstract class Location { }
    public class LocationPoint : Location { public XYZ Point { get; internal set; } = XYZ.Zero; public double Rotation { get; internal set; } }
    public class LocationCurve : Location { public Curve Curve { get; internal set; } = null!; }

    /// <summary>A tag on a referenced element: its head, its rotation and, with a leader, the leader's elbow and end per reference.</summary>
    public class IndependentTag : Element
    {
        List<Reference> references = new();
        Dictionary<ElementId, (XYZ End, XYZ Elbow)> leader = new();
        public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
        public double RotationAngle { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public bool HasLeader { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; }
        /// <summary>
        /// Here the leader end and elbow read and write whether or not HasLeader is set, and a null
        /// value is dropped silently; Revit refuses them on a tag that has no leader.
        /// </summary>
        public XYZ? LeaderEndPosition { get => references.Count > 0 ? GetLeaderEnd(references[0]) : null; set { if (value != null && references.Count > 0) SetLeaderEnd(references[0], value); } }
        public XYZ? LeaderShoulderPosition { get => references.Count > 0 ? GetLeaderElbow(references[0]) : null; set { if (value != null && references.Count > 0) SetLeaderElbow(references[0], value); } }
        public static IndependentTag Create(Document document, ElementId symbol, ElementId view, Reference reference, bool addLeader, TagOrientation orientation, XYZ point)
        {
            var tag = document.Add(new IndependentTag { OwnerViewId = view, HasLeader = addLeader, TagOrientation = orientation, TagHeadPosition = point });
            tag.ChangeTypeId(symbol);
            tag.references.Add(reference);
            var target = reference.GlobalPoint ?? (document.GetElement(reference.ElementId)?.get_BoundingBox(null) is { } box ? (box.Min + box.Max) / 2 : point);
            tag.leader[reference.ElementId] = (target, target);
            return tag;
        }
        public IList<Reference> GetTaggedReferences() => references.ToList();
        public ISet<ElementId> GetTaggedLocalElementIds() => references.Select(r => r.ElementId).ToHashSet();
        public XYZ GetLeaderEnd(Reference reference) => leader[reference.ElementId].End;
        public void SetLeaderEnd(Reference reference, XYZ end) => leader[reference.ElementId] = (end, leader[reference.ElementId].Elbow);
        public XYZ GetLeaderElbow(Reference reference) => leader[reference.ElementId].Elbow;
        public void SetLeaderElbow(Reference reference, XYZ elbow) => leader[reference.ElementId] = (leader[reference.ElementId].End, elbow);
        /// <summary>
        /// Visibility here is only whether the tag belongs to that view; Revit also weighs the
        /// view's hide and visibility settings.
        /// </summary>
        public bool IsTagVisibleInView(View view) => OwnerViewId == view.Id;
        /// <summary>The label: twelve characters of the tag type's text size, turned by the rotation, plus the leader when shown.</summary>
        public override BoundingBoxXYZ? get_BoundingBox(View? view)
        {
            var owner = (View)Document.GetElement(OwnerViewId)!;
            double size = TextExtent.Size(Document, GetTypeId()) * owner.Scale;
            var (w, h) = TextExtent.Measure(new string('0', 12), size);
            var along = owner.RightDirection * Math.Cos(RotationAngle) + owner.UpDirection * Math.Sin(RotationAngle);
            var up = owner.ViewDirection.CrossProduct(along);
            var corners = TextExtent.Corners(TagHeadPosition, along, up, w, h, -w / 2, h / 2);
            return BoundingBoxXYZ.Around(HasLeader ? corners.Concat(leader.Values.SelectMany(l => new[] { l.End, l.Elbow })) : corners);
        }
        internal override bool Graphical => true;
        internal override void Move(XYZ translation) => TagHeadPosition += translation;
    }

    /// <summary>A spot coordinate: its origin, and its two-line text at the text position, reached by a leader.</summary>
    public partial class SpotDimension : Element
    {
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ TextPosition { get; set; } = XYZ.Zero;
        public XYZ LeaderEndPosition { get; set; } = XYZ.Zero;
        public XYZ LeaderShoulderPosition { get; set; } = XYZ.Zero;
        public bool HasLeader { get; set; }
        public bool LeaderHasShoulder { get; set; }
        public override BoundingBoxXYZ? get_BoundingBox(View? view)
        {
            var owner = (View)Document.GetElement(OwnerViewId)!;
            double size = TextExtent.Size(Document, GetTypeId()) * owner.Scale;
            var (w, h) = TextExtent.Measure(get_Parameter((BuiltInParameter)(-1006482)).AsString() + "N 0000000.000\nE 0000000.000", size);
            var corners = TextExtent.Corners(TextPosition, owner.RightDirection, owner.UpDirection, w, h, 0, h / 2);
            return BoundingBoxXYZ.Around(HasLeader ? corners.Concat([Origin, LeaderShoulderPosition]) : corners);
        }
        internal override bool Graphical => true;
        internal override void Move(XYZ translation) { TextPosition += translation; LeaderEndPosition += translation; LeaderShoulderPosition += translation; }
    }

    public class Family : Element
    {
        public Category? FamilyCategory { get; init; }
        internal Document? Definition { get; set; }
        /// <summary>A family copied into another document keeps its name and falls in that document's same category.</summary>
        internal Family In(Document target) =>
            target.Elements.OfType<Family>().FirstOrDefault(f => f.Name == Name)
            ?? target.Add(new Family { Name = Name, FamilyCategory = FamilyCategory is null ? null : target.Settings.Categories.get_Item((BuiltInCategory)FamilyCategory.Id.Value) });
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; init; } = null!;
        public string FamilyName => Family.Name;
        internal override Element CopyTo(Document destination, Transform transform) =>
            destination.Add(new FamilySymbol { Name = Name, Family = Family.In(destination) });
        public override Category? Category => Family.FamilyCategory;
        public bool IsActive { get; private set; }
        /// <summary>
        /// Activate works whether or not the document is modifiable; in Revit it changes the
        /// document and so needs an open transaction.
        /// </summary>
        public void Activate() => IsActive = true;
    }

    /// <summary>An instance of a family symbol at a point, turned about the view's normal; ten paper millimetres across.</summary>
    public class FamilyInstance : Element
    {
        readonly LocationPoint location = new();
        public FamilySymbol Symbol => (FamilySymbol)Document.GetElement(GetTypeId())!;
        public override Category? Category => Symbol.Category;
        public override Location? Location => location;
        internal static FamilyInstance Place(Document document, XYZ point, FamilySymbol symbol, ElementId view)
        {
            var instance = document.Add(new FamilyInstance { OwnerViewId = view });
            instance.ChangeTypeId(symbol.Id);
            instance.location.Point = point;
            return instance;
        }
        public Transform GetTransform() => new()
        {
            Origin = location.Point,
            BasisX = new(Math.Cos(location.Rotation), Math.Sin(location.Rotation), 0),
            BasisY = new(-Math.Sin(location.Rotation), Math.Cos(location.Rotation), 0)
        };
        public override BoundingBoxXYZ? get_BoundingBox(View? view)
        {
            double half = 5 / 304.8 * ((Document.GetElement(OwnerViewId) as View)?.Scale ?? 1);
            return new() { Min = location.Point - new XYZ(half, half, 0), Max = location.Point + new XYZ(half, half, 0) };
        }
        internal override bool Graphical => true;
        internal override void Move(XYZ translation) => location.Point += translation;
        internal override void Rotate(Line axis, double angle) { location.Point = TextExtent.Turn(location.Point, axis, angle); location.Rotation += angle * Math.Sign(axis.Direction.Z); }
    }

    public class DetailCurve : CurveElement { }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>The creation methods a document offers under doc.Create.</summary>
    public class Document
    {
        readonly DB.Document document;
        internal Document(DB.Document document) => this.document = document;
        public DetailCurve NewDetailCurve(View view, Curve curve)
        {
            var detail = document.Add(new DetailCurve { OwnerViewId = view.Id, OwnCategory = document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines) });
            detail.SetGeometryCurve(curve, true);
            return detail;
        }
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View view) => FamilyInstance.Place(document, location, symbol, view.Id);
        /// <summary>
        /// The reference and refPt arguments are ignored and the text is put at end; Revit binds
        /// the spot coordinate to the given reference.
        /// </summary>
        public SpotDimension NewSpotCoordinate(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader) =>
            document.Add(new SpotDimension { OwnerViewId = view.Id, Origin = origin, LeaderShoulderPosition = bend, LeaderEndPosition = end, TextPosition = end, HasLeader = hasLeader });
    }
}
