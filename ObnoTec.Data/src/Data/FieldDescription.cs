/*
 * Wraps reflected properties so a field can be read and written on any instance. FieldDescription
 * works on one property directly, while JaggedFieldDescription reaches a property of a nested
 * object held in the Parent property and names it Parent_Name. When that nested object is null, it
 * is created with its parameterless constructor. HasAttribute reports whether a reflection member
 * carries at least one attribute of type T.
 */
using System;
using System.Reflection;

namespace ObnoTec.Data
{
    static class Extensions
    {
        public static bool HasAttribute<T>(this ICustomAttributeProvider type)
        {
            return type.GetCustomAttributes(typeof(T), true).Length != 0;
        }
    }

    public class FieldDescription
    {
        public PropertyInfo Property { get; set; }

        public virtual string Name
        {
            get { return Property.Name; }
        }

        public virtual Type Type
        {
            get { return Property.PropertyType; }
        }

        public virtual object GetValue(object obj)
        {
            return Property.GetValue(obj, null);
        }

        public virtual void SetValue(object obj, object value)
        {
            Property.SetValue(obj, value, null);
        }
    }

    public class JaggedFieldDescription : FieldDescription
    {
        public PropertyInfo Parent { get; set; }

        public override string Name
        {
            get { return Parent.Name + "_" + base.Name; }
        }

        public override object GetValue(object obj)
        {
            // When reading, a missing parent is created only to read its default value and is not
            // stored back on obj, unlike SetValue below.
            var val = Parent.GetValue(obj, null) ?? Activator.CreateInstance(Parent.PropertyType);
            return base.GetValue(val);
        }

        public override void SetValue(object obj, object value)
        {
            var val = Parent.GetValue(obj, null);
            if (val == null)
            {
                val = Activator.CreateInstance(Parent.PropertyType);
                Parent.SetValue(obj, val, null);
            }
            base.SetValue(val, value);
        }
    }
}
