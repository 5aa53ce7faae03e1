/*
 * Attribute for properties that holds one name string, set in the constructor and read-only
 * afterwards.
 */
using System;

namespace ObnoTec.Data
{
    [AttributeUsage(AttributeTargets.Property )]
    public class ColumnNameAttribute : Attribute
    {
        public string Name { get; }

        public ColumnNameAttribute(string name)
        {
            Name = name;
        }
    }
}
