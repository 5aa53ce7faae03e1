/*
 * Builds a table mapping for a type from reflection and caches it in a process-wide dictionary
 * guarded by one lock. Get collects readable and writable properties, flattens properties marked
 * Jagged into the nested type's properties, picks a key, and splits the fields into the key and
 * the rest. The table name is derived from the type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel.DataAnnotations;

namespace ObnoTec.Data
{
    public class TypeDescription
    {
        /// <summary>
        /// Filled lazily by Get; entries are never removed, so one description per type lives for
        /// the whole process.
        /// </summary>
        private static readonly Dictionary<Type, TypeDescription> descriptions = new Dictionary<Type, TypeDescription>();
        private static readonly object locker = new object();

        public bool IsKeyAuto { get; set; }
        public string TableName { get; set; }
        public FieldDescription Key { get; set; }
        public FieldDescription[] Fields { get; set; }
        public FieldDescription[] AllFields { get; set; }

        public static TypeDescription Get(Type type)
        {
            lock (locker)
            {
                if (!descriptions.TryGetValue(type, out TypeDescription description))
                {
                    FieldDescription[] fields = GetProperties(type).SelectMany(GetFieldDescriptions).ToArray();
                    // SingleOrDefault throws if two properties carry KeyAttribute, and the same
                    // holds for the fallback when two fields are named id in different letter
                    // case.
                    FieldDescription key = fields.SingleOrDefault(f => f.Property.HasAttribute<KeyAttribute>());

                    if (key == null)
                        key = fields.SingleOrDefault(f => f.Name.ToLowerInvariant() == "id");

                    bool keyIsAuto = key != null && key.Type == typeof(Int64) && !key.Property.HasAttribute<NotAutoIdAttribute>();

                    descriptions.Add(type, description = new TypeDescription
                    {
                        Key = key,
                        Fields = fields.Where(f => f != key).ToArray(),
                        AllFields = fields,
                        TableName = GetTableName(type),
                        IsKeyAuto = keyIsAuto
                    });
                }
                return description;
            }
        }

        /// <summary>
        /// Lower-cases the type name and pluralizes it: "Category" gives "categories", "Patient"
        /// gives "patients", and "Status" stays "status".
        /// </summary>
        private static string GetTableName(Type type)
        {
            string name = type.Name.ToLowerInvariant();

            if (name.EndsWith("y"))
                return name.Substring(0, name.Length - 1) + "ies";
            else if (!name.EndsWith("s"))
                return name + "s";
            else
                return name;
        }

        private static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return type.GetProperties().Where(p => p.CanRead && p.CanWrite && !p.HasAttribute<IgnoreAttribute>());
        }

        private static IEnumerable<FieldDescription> GetFieldDescriptions(PropertyInfo prop)
        {
            if (prop.HasAttribute<JaggedAttribute>())
            {
                // Flattens only one level: the nested type's properties go through GetProperties
                // but not GetFieldDescriptions, so a Jagged property inside them is not expanded
                // again.
                return GetProperties(prop.PropertyType).Select(p => new JaggedFieldDescription
                {
                    Parent = prop,
                    Property = p
                }).ToArray();
            }
            else
            {
                return new FieldDescription[]
                {
                    new FieldDescription { Property = prop }
                };
            }
        }
    }
}
