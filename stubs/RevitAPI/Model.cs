// Stand-in for the Revit API (Autodesk.Revit.DB and .ApplicationServices): transactions, collectors,
// copying and moving elements, and property lines with their sketch curves, not Revit.
namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public List<Document> Documents { get; } = new();
        /// <summary>Host side: the documents that files on disk hold, by full path.</summary>
        public Dictionary<string, Document> Files { get; } = new();
        public event EventHandler<DB.Events.DocumentChangedEventArgs>? DocumentChanged;
        internal void Changed(Document document) => DocumentChanged?.Invoke(this, new(document));
        /// <summary>
        /// This stub reads no file: it looks the full path up in Files and throws
        /// FileNotFoundException when nothing is registered there, and it adds the same document
        /// object to Documents again on every call.
        /// </summary>
        public Document OpenDocumentFile(string path)
        {
            var document = Files.TryGetValue(System.IO.Path.GetFullPath(path), out var found) ? found : throw new System.IO.FileNotFoundException("No document is stored at " + path);
            Documents.Add(document);
            return document;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    /// <summary>Start, commit or roll back; a transaction opens its document to changes while it runs.
    /// Rolling back puts the document's elements, and every element's state, back as they were at the start.</summary>
    public abstract class TransactionScope : IDisposable
    {
        readonly Document document;
        readonly bool opensDocument;
        Document.Snapshot? before;
        TransactionStatus status = TransactionStatus.Uninitialized;
        private protected TransactionScope(Document document, bool opensDocument) { this.document = document; this.opensDocument = opensDocument; }
        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started) throw new InvalidOperationException("Already started.");
            if (opensDocument) document.IsModifiable = true;
            before = document.Capture();
            return status = TransactionStatus.Started;
        }
        TransactionStatus End(TransactionStatus end)
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("Not started.");
            if (opensDocument) document.IsModifiable = false;
            return status = end;
        }
        public TransactionStatus Commit()
        {
            if (opensDocument && status == TransactionStatus.Started) UpdaterRegistry.Run(document, before!.Elements);
            var end = End(TransactionStatus.Committed);
            if (opensDocument) document.Application.Changed(document);
            return end;
        }
        public TransactionStatus RollBack() { document.Restore(before!); return End(TransactionStatus.RolledBack); }
        public TransactionStatus GetStatus() => status;
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }
    public class Transaction(Document document, string name) : TransactionScope(document, true) { }
    public class SubTransaction(Document document) : TransactionScope(document, false) { }
    public class TransactionGroup(Document document, string name) : TransactionScope(document, false)
    {
        public TransactionStatus Assimilate() => Commit();
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> elements;
        public FilteredElementCollector(Document document) => elements = document.Elements;
        /// <summary>With a view: what the view shows.</summary>
        public FilteredElementCollector(Document document, ElementId view) : this(document)
        {
            var shown = (View)document.GetElement(view)!;
            elements = elements.Where(shown.Shows);
        }
        public FilteredElementCollector OfClass(Type type) { elements = elements.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { elements = elements.Where(e => e.Category?.Id.Value == (long)category); return this; }
        public FilteredElementCollector OwnedByView(ElementId view) { elements = elements.Where(e => e.OwnerViewId == view); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { elements = elements.Where(e => e is not ElementType); return this; }
        public FilteredElementCollector WhereElementIsElementType() { elements = elements.Where(e => e is ElementType); return this; }
        public IEnumerator<Element> GetEnumerator() => elements.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter { internal abstract bool Passes(Element element); }
    public class ElementClassFilter(Type type) : ElementFilter { internal override bool Passes(Element element) => type.IsInstanceOfType(element); }
    public class ElementCategoryFilter(BuiltInCategory category) : ElementFilter { internal override bool Passes(Element element) => element.Category?.Id.Value == (long)category; }
    public class LogicalOrFilter(IList<ElementFilter> filters) : ElementFilter { internal override bool Passes(Element element) => filters.Any(f => f.Passes(element)); }

    public interface IDuplicateTypeNamesHandler { }
    public class DuplicateTypeNamesHandlerArgs { }
    public enum DuplicateTypeAction { UseDestinationTypes }
    /// <summary>
    /// The handler is dropped and never called, so duplicate type names during a copy are never
    /// passed to it as they are in Revit.
    /// </summary>
    public class CopyPasteOptions { public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) { } }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId id, XYZ translation) => document.GetElement(id)!.Move(translation);
        public static void RotateElement(Document document, ElementId id, Line axis, double angle) => document.GetElement(id)!.Rotate(axis, angle);
        public static ICollection<ElementId> CopyElements(Document source, ICollection<ElementId> ids, Document destination, Transform? transform, CopyPasteOptions options) =>
            ids.Select(id => source.GetElement(id)!.CopyTo(destination, transform ?? Transform.Identity).Id).ToList();
    }

    public enum StorageType { Double, Integer, String }
    public static class SpecTypeId { public static ForgeTypeId Area { get; } = new(1, 2); }
    public class Definition { internal Definition(ForgeTypeId? type) => type_ = type; readonly ForgeTypeId? type_; public ForgeTypeId? GetDataType() => type_; }
    /// <summary>A stored value, or one the element works out when it is read (and which cannot be set).</summary>
    public class Parameter
    {
        readonly Func<double>? computed;
        object? value;
        internal Parameter(ForgeTypeId type, Func<double> value) { Definition = new(type); computed = value; }
        internal Parameter() => Definition = new(null);
        public Definition Definition { get; }
        object? Value => computed is null ? value : computed();
        public StorageType StorageType => Value switch { string => StorageType.String, int => StorageType.Integer, _ => StorageType.Double };
        public bool HasValue => Value is not null;
        public bool IsReadOnly => computed is not null;
        public double AsDouble() => Value is double number ? number : 0;
        public int AsInteger() => Value is int number ? number : 0;
        public ElementId? AsElementId() => Value as ElementId;
        public bool Set(ElementId id) => Store(id);
        public string? AsString() => Value as string;
        public bool Set(double number) => Store(number);
        public bool Set(int number) => Store(number);
        public bool Set(string text) => Store(text);
        bool Store(object stored) { if (IsReadOnly) return false; value = stored; return true; }
        internal Parameter Copy() => computed is null ? new() { value = value } : this;
    }

    public class CurveElement : Element
    {
        public GraphicsStyle? LineStyle { get; set; }
        public Curve GeometryCurve { get; private set; } = null!;
        /// <summary>
        /// This stub only records the curve and ties it to this element for end references;
        /// overrideJoins has no effect, unlike Revit, where it governs the curve's joins to other
        /// curves.
        /// </summary>
        public void SetGeometryCurve(Curve curve, bool overrideJoins) { GeometryCurve = curve; Curve.Owners.AddOrUpdate(curve, this); }
        public override Location? Location => new LocationCurve { Curve = GeometryCurve };
        internal override GeometryObject? FromReference(Reference reference) => GeometryCurve;
        internal override IEnumerable<GeometryObject> GeometryObjects() => [GeometryCurve];
        internal override bool Graphical => true;
    }
    public class ModelCurve : CurveElement { }

    /// <summary>A property line: its sketch is the model curves that depend on it; its area comes from them.</summary>
    public class PropertyLine : Element
    {
        /// <summary>Host side: a property line drawn with these curves, as a seed file holds one.</summary>
        public static PropertyLine Sketch(Document document, IEnumerable<Curve> curves)
        {
            var line = document.Add(new PropertyLine { OwnCategory = document.Settings.Categories.get_Item(BuiltInCategory.OST_SitePropertyLine) });
            foreach (var curve in curves) document.Add(new ModelCurve { Owner = line, OwnCategory = document.Settings.Categories.get_Item(BuiltInCategory.OST_SitePropertyLineSegment) }).SetGeometryCurve(curve, true);
            return line;
        }
        IEnumerable<Curve> Curves() => GetDependentElements(null).Select(Document.GetElement).OfType<ModelCurve>().Select(c => c.GeometryCurve);
        internal override IEnumerable<GeometryObject> GeometryObjects() => Curves();
        internal override bool Graphical => true;
        internal override Element CopyTo(Document destination, Transform transform) => Sketch(destination, Curves().Select(c => c.CreateTransformed(transform)));
        internal override IEnumerable<Parameter> OwnParameters() => [new(SpecTypeId.Area, () => Math.Abs(Curves().Sum(c =>
            c is Arc arc ? arc.AreaTerm() : (c.GetEndPoint(0).X * c.GetEndPoint(1).Y - c.GetEndPoint(1).X * c.GetEndPoint(0).Y) / 2)))];
    }

}
