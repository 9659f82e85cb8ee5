// Stand-in for Revit's API (RevitAPI.dll): Revit can't be had here. Extensible storage: schemas kept
// for the session as Revit keeps them, entities of simple and array fields on any element, and
// DataStorage elements to carry them.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new();

        internal Schema(Guid guid, HashSet<string> fields)
        {
            GUID = guid;
            Fields = fields;
        }

        public Guid GUID { get; }
        internal HashSet<string> Fields { get; }

        public static Schema Lookup(Guid guid) => Registry.GetValueOrDefault(guid);

        internal static Schema Register(Schema schema)
        {
            if (!Registry.TryAdd(schema.GUID, schema))
                throw new InvalidOperationException($"A schema with GUID {schema.GUID} already exists.");
            return schema;
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly HashSet<string> _fields = new();

        public SchemaBuilder(Guid guid) { _guid = guid; }

        /// <summary>
        /// The schema name and access levels are ignored, while Revit stores them on the finished
        /// schema.
        /// </summary>
        public void SetSchemaName(string schemaName) { }
        public void SetReadAccessLevel(AccessLevel readAccessLevel) { }
        public void SetWriteAccessLevel(AccessLevel writeAccessLevel) { }
        /// <summary>
        /// The field type is not kept, so Get and Set check no type against it, unlike Revit, which
        /// throws on a type that doesn't match the field.
        /// </summary>
        public void AddSimpleField(string fieldName, Type fieldType) => _fields.Add(fieldName);
        public void AddArrayField(string fieldName, Type fieldType) => _fields.Add(fieldName);
        public Schema Finish() => Schema.Register(new Schema(_guid, _fields));
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new();

        /// <summary>An invalid entity: what GetEntity returns for an element without one.</summary>
        public Entity() { }

        public Entity(Schema schema) { Schema = schema; }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public T Get<T>(string fieldName) => _values.TryGetValue(Field(fieldName), out var v) ? (T)v : default;

        public void Set<FieldType>(string fieldName, FieldType value) => _values[Field(fieldName)] = value;

        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (var (k, v) in _values) copy._values[k] = v;
            return copy;
        }

        private string Field(string name) =>
            Schema?.Fields.Contains(name) == true ? name : throw new ArgumentException($"No field '{name}' in the schema.");
    }

    public class DataStorage : Element
    {
        private DataStorage(Document document) : base(document) { }

        public static DataStorage Create(Document document)
        {
            var storage = new DataStorage(document);
            document.Add(storage);
            return storage;
        }
    }
}
