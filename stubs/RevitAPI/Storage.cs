// Stand-in for Revit's API (not Revit's code): extensible storage. Schemas are known by GUID for
// the session; entities are kept on elements and in the model file.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class Schema
    {
        internal static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        internal readonly List<Field> Fields = new List<Field>();
        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public static Schema Lookup(Guid guid) => Registry.TryGetValue(guid, out Schema s) ? s : null;
        public Field GetField(string fieldName) => Fields.FirstOrDefault(f => f.FieldName == fieldName);
    }

    public partial class Field
    {
        internal Field(string name, Type type) { FieldName = name; ValueType = type; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public partial class FieldBuilder { }

    public partial class SchemaBuilder
    {
        readonly Guid guid;
        string name = "";
        readonly List<Field> fields = new List<Field>();
        public SchemaBuilder(Guid guid) { this.guid = guid; }
        /// <summary>
        /// The name is stored as given, while Revit throws when the name is not a valid schema
        /// name.
        /// </summary>
        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            fields.Add(new Field(fieldName, fieldType));
            return new FieldBuilder();
        }
        public Schema Finish()
        {
            if (Schema.Registry.ContainsKey(guid)) throw new InvalidOperationException("A schema with this GUID already exists.");
            var schema = new Schema(guid, name);
            schema.Fields.AddRange(fields);
            return Schema.Registry[guid] = schema;
        }
    }

    public partial class Entity
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        /// <summary>
        /// Only the field's existence is checked here, while Revit also throws ArgumentException
        /// when T does not match the field's value type.
        /// </summary>
        public void Set<T>(string fieldName, T value)
        {
            if (Schema?.GetField(fieldName) == null) throw new ArgumentException("No such field: " + fieldName);
            Values[fieldName] = value;
        }
        public T Get<T>(string fieldName)
        {
            if (Schema?.GetField(fieldName) == null) throw new ArgumentException("No such field: " + fieldName);
            return Values.TryGetValue(fieldName, out object v) ? (T)v : default(T);
        }
        internal Entity Copy()
        {
            var e = new Entity(Schema);
            foreach (var kv in Values) e.Values[kv.Key] = kv.Value;
            return e;
        }
    }
}
