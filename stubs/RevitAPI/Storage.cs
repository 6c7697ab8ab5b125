// Stand-in for the Revit API (Autodesk.Revit.DB.ExtensibleStorage): schemas of named fields and the entities elements keep, not Revit.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }

    public class Field { internal Field(string name) => Name = name; internal string Name { get; } }

    /// <summary>Schemas live for the session, as in Revit, and are found again by their guid.</summary>
    public class Schema
    {
        static readonly Dictionary<Guid, Schema> registered = new();
        readonly Dictionary<string, Field> fields;
        internal Schema(Guid guid, IEnumerable<string> names) { Guid = guid; fields = names.ToDictionary(n => n, n => new Field(n)); }
        internal Guid Guid { get; }
        public static Schema? Lookup(Guid guid) { lock (registered) return registered.GetValueOrDefault(guid); }
        /// <summary>A schema built twice at once (tests run in parallel here) is the one registered first.</summary>
        internal static Schema Register(Schema schema) { lock (registered) return registered.TryAdd(schema.Guid, schema) ? schema : registered[schema.Guid]; }
        public Field GetField(string name) => fields[name];
    }

    public class SchemaBuilder
    {
        readonly Guid guid;
        readonly List<string> names = new();
        public SchemaBuilder(Guid guid) => this.guid = guid;
        public void SetSchemaName(string name) { }
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        public void AddSimpleField(string name, Type type) => names.Add(name);
        public Schema Finish() => Schema.Register(new Schema(guid, names));
    }

    /// <summary>The values of one schema's fields; an element without the schema hands back an invalid one.</summary>
    public class Entity
    {
        internal readonly Dictionary<Field, object?> Values = new();
        public Entity(Schema schema) => Schema = schema;
        internal Entity() { }
        internal Schema? Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(Field field, T value) => Values[field] = value;
        public T Get<T>(Field field) => (T)Values[field]!;
        internal Entity Copy() { var copy = Schema is null ? new Entity() : new Entity(Schema); foreach (var v in Values) copy.Values[v.Key] = v.Value; return copy; }
    }
}
