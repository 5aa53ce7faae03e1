/*
 * Attribute for methods that holds one field name, is inherited, and may appear once per method.
 */
using System;

namespace ObnoTec.Data
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class SetsIdAttribute : Attribute
    {
        public string FieldName { get; set; }

        public SetsIdAttribute(string fieldName)
        {
            FieldName = fieldName;
        }
    }
}
