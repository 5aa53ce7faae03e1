/*
 * Marker attribute for properties, with no data of its own.
 */
using System;

namespace ObnoTec.Data
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NotAutoIdAttribute : Attribute
    {
        public NotAutoIdAttribute()
        { }
    }
}
