// Stand-in for the Revit API (Autodesk.Revit.DB): categories with their line styles, line patterns and
// per-view graphic overrides, kept as plain values, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>Built-in categories; a category's id is its value. The two values the project's code compares
    /// with literals are those literals; the others only need to differ.</summary>
    public enum BuiltInCategory
    {
        OST_GenericAnnotation = -2000150, OST_SitePropertyLineSegmentTags = -2001269,
        OST_Lines = -1000010, OST_Site = -1000011, OST_SitePropertyLine = -1000012, OST_SitePropertyLineSegment = -1000013
    }
    public enum GraphicsStyleType { Projection }

    public class Color(byte red, byte green, byte blue)
    {
        public byte Red { get; } = red; public byte Green { get; } = green; public byte Blue { get; } = blue;
    }

    public class Category
    {
        readonly Dictionary<GraphicsStyleType, int> weights = new();
        readonly Dictionary<GraphicsStyleType, ElementId> patterns = new();
        GraphicsStyle? style;
        internal Category(string name, ElementId id, Category? parent = null) { Name = name; Id = id; Parent = parent; }
        public string Name { get; }
        public ElementId Id { get; }
        public Category? Parent { get; }
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type) => style ??= new GraphicsStyle { Name = Name, GraphicsStyleCategory = this };
        public List<Category> SubCategories { get; } = new();
        public Color LineColor { get; set; } = new(0, 0, 0);
        public void SetLineWeight(int weight, GraphicsStyleType type) => weights[type] = weight;
        public int? GetLineWeight(GraphicsStyleType type) => weights.TryGetValue(type, out var weight) ? weight : null;
        public void SetLinePatternId(ElementId id, GraphicsStyleType type) => patterns[type] = id;
        public ElementId GetLinePatternId(GraphicsStyleType type) => patterns.GetValueOrDefault(type) ?? LinePatternElement.GetSolidPatternId();
    }

    public class Categories
    {
        readonly Dictionary<BuiltInCategory, Category> builtIn = new();
        long nextSubcategory = -3_000_000;
        public Category get_Item(BuiltInCategory category) => builtIn.TryGetValue(category, out var found) ? found : builtIn[category] = new(category.ToString(), new((long)category));
        /// <summary>The project's code reads a category both as get_Item(c) and as [c]; an object indexer keeps both forms apart.</summary>
        public Category this[object category] => get_Item((BuiltInCategory)category);
        public Category NewSubcategory(Category parent, string name)
        {
            // No open transaction is needed here, unlike Revit, which refuses document changes
            // outside one.
            if (parent.SubCategories.Any(c => c.Name == name)) throw new ArgumentException("The name is already in use.");
            var category = new Category(name, new(nextSubcategory--), parent);
            parent.SubCategories.Add(category);
            return category;
        }
    }

    public class Settings { public Categories Categories { get; } = new(); }
    public class GraphicsStyle : Element { public Category GraphicsStyleCategory { get; init; } = null!; }

    public enum LinePatternSegmentType { Dash, Space }
    public class LinePatternSegment(LinePatternSegmentType type, double length)
    {
        public LinePatternSegmentType Type { get; } = type; public double Length { get; } = length;
    }
    public class LinePattern(string name)
    {
        List<LinePatternSegment> segments = new();
        public string Name { get; } = name;
        public void SetSegments(IList<LinePatternSegment> value) => segments = value.ToList();
        public IList<LinePatternSegment> GetSegments() => segments.ToList();
    }
    public class LinePatternElement : Element
    {
        LinePattern pattern = new("");
        /// <summary>The solid pattern is built in: it has an id but no element.</summary>
        public static ElementId GetSolidPatternId() => new(-2);
        public static LinePatternElement Create(Document document, LinePattern pattern) => document.Add(new LinePatternElement { Name = pattern.Name, pattern = pattern });
        public LinePattern GetLinePattern() => pattern;
        public void SetLinePattern(LinePattern value) { pattern = value; Name = value.Name; }
    }

    public class OverrideGraphicSettings
    {
        public Color? ProjectionLineColor { get; private set; }
        public int? ProjectionLineWeight { get; private set; }
        public ElementId? ProjectionLinePatternId { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { ProjectionLinePatternId = id; return this; }
        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();
    }
}

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { SpotCoordinate }
    public class FormatOptions(ForgeTypeId unit)
    {
        public FormatOptions() : this(UnitTypeId.Meters) => UseDefault = true;
        public bool UseDefault { get; set; }
        public double Accuracy { get; set; } = 0.01;
        public bool SuppressTrailingZeros { get; set; }
        public bool UseDigitGrouping { get; set; }
        public ForgeTypeId GetUnitTypeId() => unit;
    }
    public class DimensionType : ElementType
    {
        FormatOptions format = new();
        public DimensionStyleType StyleType { get; init; }
        /// <summary>
        /// Hands back the stored options themselves, so edits to them change this type without
        /// SetUnitsFormatOptions, unlike Revit, where edits take effect only through that call.
        /// </summary>
        public FormatOptions GetUnitsFormatOptions() => format;
        public void SetUnitsFormatOptions(FormatOptions options) => format = options;
    }
    public class FilledRegion : Element
    {
        public IList<CurveLoop> GetBoundaries() => [CurveLoop.Create(GeometryObjects().OfType<Curve>().ToList())];
    }
    public class ReferencePlane : Element { public XYZ BubbleEnd { get; init; } = XYZ.Zero; public XYZ FreeEnd { get; init; } = XYZ.BasisX; }
    public class ImageInstance : Element { }
    public class ImportInstance : Element { }
    public class RevitLinkInstance : Element { }
    /// <summary>A spot coordinate: its type is a DimensionType.</summary>
    public partial class SpotDimension : Element
    {
        public DimensionType SpotDimensionType => (DimensionType)Document.GetElement(GetTypeId())!;
        /// <summary>A spot coordinate is named by its type.</summary>
        public new string Name => (Document.GetElement(GetTypeId()) as DimensionType)?.Name ?? "";
    }
}
