// Stand-in for the Revit API (Autodesk.Revit.DB): a document that keeps its elements, not Revit.
namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long value) => Value = value;
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new(-1);
        public bool Equals(ElementId? other) => other?.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; } = null!;
        public string Name { get; set; } = "";
    }

    public class ElementSet : List<Element> { }

    public class Document
    {
        readonly List<Element> elements = new();
        long nextId = 1;
        public Document(string title, bool isFamilyDocument = false) { Title = title; IsFamilyDocument = isFamilyDocument; ActiveProjectLocation = Add(new ProjectLocation()); }
        public ProjectLocation ActiveProjectLocation { get; }
        public string Title { get; }
        public bool IsFamilyDocument { get; }
        public bool IsModifiable { get; internal set; }
        public IReadOnlyList<Element> Elements => elements;
        /// <summary>Keeps an element in the document under a new id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(nextId++);
            element.Document = this;
            elements.Add(element);
            return element;
        }
        public Element? GetElement(ElementId id) => elements.FirstOrDefault(e => e.Id.Equals(id));
    }

    public class SharedParameterElement : Element
    {
        public Guid GuidValue { get; init; }
        public static SharedParameterElement? Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }
}
