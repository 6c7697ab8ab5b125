// Stand-in for the Revit API (Autodesk.Revit.DB): views with their crop, range, hidden elements and filters,
// levels, view types and selection filters, kept as plain values, not Revit.
namespace Autodesk.Revit.DB
{
    public enum ViewFamily { FloorPlan, Drafting }
    public enum DisplayStyle { Wireframe, HLR }
    public enum ViewDetailLevel { Coarse, Medium, Fine }
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, ViewDepthPlane }

    public class Level : Element { public double Elevation { get; init; } }
    public class ViewFamilyType : ElementType { public ViewFamily ViewFamily { get; init; } }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        internal BoundingBoxXYZ Copy() => new() { Min = Min, Max = Max, Transform = Transform };
        internal static BoundingBoxXYZ? Around(IEnumerable<XYZ> points)
        {
            var list = points.ToList();
            return list.Count == 0 ? null : new()
            {
                Min = new(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                Max = new(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z))
            };
        }
    }

    /// <summary>The crop region of a view: its crop box as one rectangle in model coordinates.</summary>
    public class ViewCropRegionShapeManager
    {
        readonly View view;
        internal ViewCropRegionShapeManager(View view) => this.view = view;
        public IList<CurveLoop> GetCropShape()
        {
            var box = view.CropBox;
            var corners = new[] { box.Min, new XYZ(box.Max.X, box.Min.Y, box.Min.Z), new XYZ(box.Max.X, box.Max.Y, box.Min.Z), new XYZ(box.Min.X, box.Max.Y, box.Min.Z) }
                .Select(box.Transform.OfPoint).ToList();
            return [CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % 4])).ToList())];
        }
    }

    public class PlanViewRange : IDisposable
    {
        internal readonly Dictionary<PlanViewPlane, (ElementId Level, double Offset)> Planes = new();
        public void SetLevelId(PlanViewPlane plane, ElementId level) => Planes[plane] = (level, Planes.GetValueOrDefault(plane).Offset);
        public void SetOffset(PlanViewPlane plane, double offset) => Planes[plane] = (Planes.GetValueOrDefault(plane).Level ?? ElementId.InvalidElementId, offset);
        public double GetOffset(PlanViewPlane plane) => Planes.GetValueOrDefault(plane).Offset;
        public void Dispose() { }
    }

    public class SelectionFilterElement : Element
    {
        ICollection<ElementId> ids = new List<ElementId>();
        public static SelectionFilterElement Create(Document document, string name) => document.Add(new SelectionFilterElement { Name = name });
        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> value) => ids = value.ToList();
    }

    public partial class View
    {
        BoundingBoxXYZ cropBox = new() { Min = new(-500, -500, -50), Max = new(500, 500, 50) };
        internal readonly HashSet<ElementId> Hidden = new();
        internal readonly Dictionary<ElementId, bool> Filters = new();
        readonly Dictionary<ElementId, bool> hiddenCategories = new();
        public bool IsTemplate { get; init; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public BoundingBoxXYZ CropBox { get => cropBox.Copy(); set => cropBox = value.Copy(); }
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; } = true;
        public DisplayStyle DisplayStyle { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public ViewCropRegionShapeManager GetCropRegionShapeManager() => new(this);
        public void HideElements(ICollection<ElementId> ids) { foreach (var id in ids) Hidden.Add(id); }
        /// <summary>
        /// Always true here, unlike Revit, which answers false for categories the view cannot hide.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId category) => true;
        public void SetCategoryHidden(ElementId category, bool hide) => hiddenCategories[category] = hide;
        public ICollection<ElementId> GetFilters() => Filters.Keys.ToList();
        public void AddFilter(ElementId filter) => Filters.TryAdd(filter, true);
        public void SetFilterVisibility(ElementId filter, bool visible) => Filters[filter] = visible;
        /// <summary>What the view shows: the elements it owns, and the model elements it neither hides nor filters out.</summary>
        internal bool Shows(Element element) =>
            element.OwnerViewId == Id || element.OwnerViewId == ElementId.InvalidElementId && element.Graphical && !Hidden.Contains(element.Id)
            && (element.Category is not { } category || !hiddenCategories.GetValueOrDefault(category.Id))
            && !Filters.Any(f => !f.Value && Document.GetElement(f.Key) is SelectionFilterElement filter && filter.GetElementIds().Contains(element.Id));
    }

    public partial class ViewPlan
    {
        PlanViewRange range = new();
        public Level? GenLevel { get; init; }
        public static ViewPlan Create(Document document, ElementId viewFamilyType, ElementId level) =>
            document.Add(new ViewPlan { GenLevel = (Level)document.GetElement(level)!, Name = document.GetElement(level)!.Name });
        public PlanViewRange GetViewRange() { var copy = new PlanViewRange(); foreach (var p in range.Planes) copy.Planes[p.Key] = p.Value; return copy; }
        public ICollection<ElementId> GetVisibleModelCategoryElementIds() => Document.Elements.Where(Shows).Select(e => e.Id).ToList();
        public void SetViewRange(PlanViewRange value) { range = new(); foreach (var p in value.Planes) range.Planes[p.Key] = p.Value; }
    }

    public partial class ViewDrafting
    {
        /// <summary>
        /// The view family type argument is ignored here, unlike Revit, which uses it for the new
        /// view.
        /// </summary>
        public static ViewDrafting Create(Document document, ElementId viewFamilyType) => document.Add(new ViewDrafting { Name = "Drafting View " + document.Elements.OfType<ViewDrafting>().Count() });
    }
}
