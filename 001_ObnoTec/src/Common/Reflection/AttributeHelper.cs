using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.Common.Reflection
{
	public static class AttributeHelper
	{
		public static global::System.Collections.Generic.IEnumerable<global::System.Reflection.CustomAttributeData> GetAttributesFromEnumValue(object enumValue)
		{
			return GetAttributesFromEnumValue<Attribute>(enumValue);
		}
		public static global::System.Collections.Generic.IEnumerable<global::System.Reflection.CustomAttributeData> GetAttributesFromEnumValue<TAttr>(object enumValue) where TAttr : global::System.Attribute
		{
			if (enumValue == null) throw new ArgumentNullException("enumValue");
			Type t = enumValue.GetType();

			if (!t.IsEnum) throw new ArgumentException("Value type is not an enum.", "enumValue");

			System.Reflection.FieldInfo field = (t.GetField(enumValue.ToString(), global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.DeclaredOnly));
			if (field != null && field.IsLiteral)
			{
				return field.GetCustomAttributesData().Where(x => x.Constructor.DeclaringType.IsSubclassOf(typeof(TAttr)) || x.Constructor.DeclaringType == typeof(TAttr)).ToList();
			}
			return global::System.Linq.Enumerable.Empty<global::System.Reflection.CustomAttributeData>();
		}
	}
}
