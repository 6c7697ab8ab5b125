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
        public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public partial class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; } = null!;
        public string Name { get; set; } = "";
        public string UniqueId { get; private set; } = Guid.NewGuid().ToString();
        public bool Pinned { get; set; }
        Dictionary<Guid, ExtensibleStorage.Entity> entities = new();
        Dictionary<BuiltInParameter, Parameter> stored = new();
        ElementId typeId = ElementId.InvalidElementId;
        /// <summary>Every element answers every built-in parameter; one not yet set reads empty.</summary>
        public Parameter get_Parameter(BuiltInParameter parameter) => stored.TryGetValue(parameter, out var found) ? found : stored[parameter] = new();
        public ElementId GetTypeId() => typeId;
        public ElementId ChangeTypeId(ElementId id) => typeId = id;
        /// <summary>A copy with its own id, unique id, parameters and entities, kept in the same document.</summary>
        internal Element Copy(string name) => CopyInto(Document, name);
        internal Element CopyInto(Document target, string name)
        {
            var copy = (Element)MemberwiseClone();
            copy.UniqueId = Guid.NewGuid().ToString();
            copy.entities = new(entities);
            copy.stored = stored.ToDictionary(p => p.Key, p => p.Value.Copy());
            copy.Name = name;
            return target.Add(copy);
        }
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) => entities.GetValueOrDefault(schema.Guid) ?? new();
        public void SetEntity(ExtensibleStorage.Entity entity) => entities[entity.Schema!.Guid] = entity;
        public bool IsValidObject { get; internal set; } = true;
        internal Category? OwnCategory { get; init; }
        public virtual Category? Category => OwnCategory;
        public virtual Location? Location => null;
        Dictionary<string, Parameter> named = new();
        /// <summary>A parameter by name; like the built-in ones, every name answers, empty until set.</summary>
        public Parameter? LookupParameter(string name) => named.TryGetValue(name, out var found) ? found : named[name] = new();
        public GeometryObject? GetGeometryObjectFromReference(Reference reference) => FromReference(reference);
        internal virtual GeometryObject? FromReference(Reference reference) => null;
        public bool CanBeHidden(View view) => Graphical;
        internal virtual void Rotate(Line axis, double angle) => throw new NotSupportedException("The stand-in does not rotate a " + GetType().Name + ".");
        public ElementId OwnerViewId { get; init; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        /// <summary>Whether views draw it; documents, types, views and settings are not drawn.</summary>
        internal virtual bool Graphical => false;
        public virtual BoundingBoxXYZ? get_BoundingBox(View? view) =>
            BoundingBoxXYZ.Around(GeometryObjects().OfType<Curve>().SelectMany(c => Enumerable.Range(0, 17).Select(i => c.Evaluate(i / 16.0, true))));
        internal Element? Owner { get; init; }
        public ICollection<ElementId> GetDependentElements(ElementFilter? filter) => Document.Elements.Where(e => e.Owner == this && filter?.Passes(e) != false).Select(e => e.Id).ToList();
        public GeometryElement get_Geometry(Options options) => new(GeometryObjects());
        internal virtual IEnumerable<GeometryObject> GeometryObjects() => [];
        public IEnumerable<Parameter> Parameters => OwnParameters().Concat(stored.Values);
        internal virtual IEnumerable<Parameter> OwnParameters() => [];
        internal virtual void Move(XYZ translation) => throw new NotSupportedException("The stand-in does not move a " + GetType().Name + ".");
        internal virtual Element CopyTo(Document destination, Transform transform) => throw new NotSupportedException("The stand-in does not copy a " + GetType().Name + ".");
    }

    public class Subelement(Element element, Reference reference)
    {
        public GeometryObject? GetGeometryObject(View? view) => element.GetGeometryObjectFromReference(reference);
    }

    /// <summary>The types of a family document; one of them is current.</summary>
    public class FamilyManager
    {
        readonly List<FamilyType> types = new();
        public FamilyType? CurrentType { get; set; }
        public IEnumerable<FamilyType> Types => types;
        public FamilyType NewType(string name) { var type = new FamilyType { Name = name }; types.Add(type); return CurrentType = type; }
    }

    public class ElementType : Element
    {
        /// <summary>
        /// Duplicate accepts a name already in use by another type; Revit throws for a duplicate
        /// type name.
        /// </summary>
        public ElementType Duplicate(string name) => (ElementType)Copy(name);
        internal override Element CopyTo(Document destination, Transform transform) => CopyInto(destination, Name);
    }

    public class ProjectInfo : Element { }

    /// <summary>The project base point and the survey point, which each document holds.</summary>
    public class BasePoint : Element
    {
        internal BasePoint(bool isShared) => IsShared = isShared;
        public bool IsShared { get; }
        public XYZ Position { get; private set; } = XYZ.Zero;
        internal override void Move(XYZ translation) => Position += translation;
        public bool Clipped { get; set; }
        public static BasePoint GetProjectBasePoint(Document document) => document.Elements.OfType<BasePoint>().First(p => !p.IsShared);
        public static BasePoint GetSurveyPoint(Document document) => document.Elements.OfType<BasePoint>().First(p => p.IsShared);
    }

    public class ElementSet : List<Element> { }

    public class Document
    {
        readonly List<Element> elements = new();
        long nextId = 1;
        public Document(string title, bool isFamilyDocument = false, ApplicationServices.Application? application = null)
        {
            Title = title; IsFamilyDocument = isFamilyDocument; Application = application ?? new(); Application.Documents.Add(this);
            ActiveProjectLocation = Add(new ProjectLocation()); ProjectInformation = Add(new ProjectInfo()); Add(new BasePoint(false)); Add(new BasePoint(true));
            ActiveView = Add(new ViewPlan { Name = "Level 1" });
        }
        /// <summary>The view the host shows; a new document opens on its first plan.</summary>
        public View ActiveView { get; set; }
        public Settings Settings { get; } = new();
        public Creation.Document Create => new(this);
        public string PathName { get; set; } = "";
        public ApplicationServices.Application Application { get; }
        public ProjectInfo ProjectInformation { get; }
        public bool IsReadOnly { get; set; }
        public bool IsValidObject => Application.Documents.Contains(this) || !Closed;
        bool Closed { get; set; }
        public Subelement? GetSubelement(Reference reference) => GetElement(reference.ElementId) is { } element ? new(element, reference) : null;
        /// <summary>A family document to edit: it holds the family's types, and the symbol's own elements when the host put them there.</summary>
        public Document EditFamily(Family family) => family.Definition ??= new Document(family.Name, true, Application);
        public FamilyManager FamilyManager { get; } = new();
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
        public Element? GetElement(string uniqueId) => elements.FirstOrDefault(e => e.UniqueId == uniqueId);
        /// <summary>Removes the element and what depends on it; they stop being valid.</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.SelectMany(Delete).ToList();
        /// <summary>
        /// Only elements whose Owner is the deleted element go with it, not their own dependents,
        /// whereas Revit deletes the whole chain of dependents; an id not found gives an empty
        /// list.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            var gone = elements.Where(e => e.Id.Equals(id) || e.Owner?.Id.Equals(id) == true).ToList();
            foreach (var e in gone) { elements.Remove(e); e.IsValidObject = false; }
            return gone.Select(e => e.Id).ToList();
        }
        /// <summary>The elements and a copy of each one's fields (collections, parameters and entities copied too).</summary>
        internal sealed record Snapshot(List<Element> Elements, List<(Element Element, object?[] Fields)> States);
        static readonly Dictionary<Type, System.Reflection.FieldInfo[]> fieldsByType = new();
        static System.Reflection.FieldInfo[] Fields(Type type)
        {
            lock (fieldsByType)
            {
                if (fieldsByType.TryGetValue(type, out var known)) return known;
                var all = new List<System.Reflection.FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    all.AddRange(t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly));
                return fieldsByType[type] = all.ToArray();
            }
        }
        static object? CopyValue(object? value) => value switch
        {
            Parameter parameter => parameter.Copy(),
            ExtensibleStorage.Entity entity => entity.Copy(),
            System.Collections.IDictionary map => CopyDictionary(map),
            System.Collections.IList list => CopyList(list),
            System.Collections.IEnumerable set when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(HashSet<>) =>
                Activator.CreateInstance(value.GetType(), set, null),
            _ => value
        };
        static object CopyDictionary(System.Collections.IDictionary map)
        {
            var copy = (System.Collections.IDictionary)Activator.CreateInstance(map.GetType())!;
            foreach (System.Collections.DictionaryEntry entry in map) copy[entry.Key] = CopyValue(entry.Value);
            return copy;
        }
        static object CopyList(System.Collections.IList list)
        {
            if (list.GetType().IsArray) return ((Array)list).Clone();
            var copy = (System.Collections.IList)Activator.CreateInstance(list.GetType())!;
            foreach (var item in list) copy.Add(CopyValue(item));
            return copy;
        }
        internal Snapshot Capture() => new(elements.ToList(), elements.Select(e => (e, Fields(e.GetType()).Select(f => CopyValue(f.GetValue(e))).ToArray())).ToList());
        internal void Restore(Snapshot snapshot)
        {
            foreach (var e in elements) e.IsValidObject = false;
            elements.Clear(); elements.AddRange(snapshot.Elements);
            foreach (var (element, state) in snapshot.States)
            {
                var fields = Fields(element.GetType());
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(element, CopyValue(state[i]));
            }
        }
        /// <summary>Geometry here is worked out when it is read, so nothing waits for regeneration.</summary>
        public void Regenerate() { }
        /// <summary>
        /// saveModified is ignored and nothing is written, where Revit saves a modified document
        /// when it is true.
        /// </summary>
        public bool Close(bool saveModified) { Closed = true; return Application.Documents.Remove(this); }
    }

    public class SharedParameterElement : Element
    {
        public Guid GuidValue { get; init; }
        public static SharedParameterElement? Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }
}
