// Stand-in for Revit's API (RevitAPI): extensible storage. Schemas are registered for the session; entities keep
// their field values and are stored on elements (Element.SetEntity/GetEntity/DeleteEntity). Written from the add-in's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Schemas live in a locked static registry keyed by GUID for the whole process. Entity keeps
    /// field values by name and copies generic lists on each Set and Get, so a caller's list is
    /// never the stored one. Here SchemaBuilder's name, documentation, vendor and access-level
    /// setters ignore their arguments, field types are not recorded, and AccessLevel has only
    /// Public. Revit stores all of these and also offers Vendor and Application access levels.
    /// </summary>
    public enum AccessLevel
    {
        Public = 1,
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<string> fields = new();

        public SchemaBuilder(Guid guid)
        {
            this.guid = guid;
        }

        public SchemaBuilder SetSchemaName(string schemaName) => this;
        public SchemaBuilder SetDocumentation(string documentation) => this;
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel accessLevel) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel accessLevel) => this;

        public FieldBuilder AddArrayField(string fieldName, Type fieldType)
        {
            fields.Add(fieldName);
            return new FieldBuilder();
        }

        /// <summary>Registers the schema for the session; a GUID can be registered once only.</summary>
        public Schema Finish()
        {
            if (Schema.Lookup(guid) != null)
            {
                throw new Exceptions.InvalidOperationException($"A schema with GUID {guid} already exists.");
            }

            var schema = new Schema(guid, fields);
            Schema.Register(schema);
            return schema;
        }
    }

    public class FieldBuilder
    {
        internal FieldBuilder()
        {
        }
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new();
        private readonly Dictionary<string, Field> fields;

        internal Schema(Guid guid, IEnumerable<string> fields)
        {
            GUID = guid;
            this.fields = fields.ToDictionary(name => name, name => new Field(this, name));
        }

        public Guid GUID { get; }

        public static Schema? Lookup(Guid guid)
        {
            lock (Registry)
            {
                return Registry.TryGetValue(guid, out var schema) ? schema : null;
            }
        }

        internal static void Register(Schema schema)
        {
            lock (Registry)
            {
                Registry.Add(schema.GUID, schema);
            }
        }

        public Field? GetField(string fieldName) => fields.TryGetValue(fieldName, out var field) ? field : null;
    }

    public class Field
    {
        internal Field(Schema schema, string name)
        {
            Schema = schema;
            FieldName = name;
        }

        public Schema Schema { get; }
        internal string FieldName { get; }
    }

    /// <summary>Values of one schema's fields. A default-constructed entity is invalid (no schema).</summary>
    public class Entity
    {
        private readonly Dictionary<string, object?> values = new();

        public Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema;
        }

        internal Entity(Entity source)
        {
            Schema = source.Schema;
            foreach (var (key, value) in source.values)
            {
                values[key] = Copy(value);
            }
        }

        public Schema? Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValid() => Schema != null;

        public void Set<FieldType>(Field field, FieldType value)
        {
            Check(field);
            values[field.FieldName] = Copy(value);
        }

        public FieldType Get<FieldType>(Field field)
        {
            Check(field);
            if (values.TryGetValue(field.FieldName, out var value) && value is FieldType typed)
            {
                return (FieldType)Copy(typed)!;
            }

            if (typeof(FieldType).IsGenericType && typeof(FieldType).GetGenericTypeDefinition() == typeof(IList<>))
            {
                return (FieldType)Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(FieldType).GetGenericArguments()))!;
            }

            return default!;
        }

        private void Check(Field? field)
        {
            if (Schema == null || field == null || field.Schema != Schema)
            {
                throw new Exceptions.ArgumentException("The field does not belong to the entity's schema.");
            }
        }

        private static object? Copy(object? value)
        {
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(value.GetType().GetGenericArguments()[0]))!;
                foreach (var item in list)
                {
                    copy.Add(item);
                }

                return copy;
            }

            return value;
        }
    }
}
