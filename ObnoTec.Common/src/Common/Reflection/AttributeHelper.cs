/*
 * Reads the attribute metadata on an enum value's declared field. The results can be filtered to
 * one attribute type and its subclasses, and Attribute itself admits every attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ObnoTec.Common.Reflection
{
	public static class AttributeHelper
	{
		public static IEnumerable<CustomAttributeData> GetAttributesFromEnumValue(object enumValue)
		{
			return GetAttributesFromEnumValue<Attribute>(enumValue);
		}
		public static IEnumerable<CustomAttributeData> GetAttributesFromEnumValue<TAttr>(object enumValue) where TAttr : Attribute
		{
			if (enumValue == null) throw new ArgumentNullException("enumValue");
			Type t = enumValue.GetType();

			if (!t.IsEnum) throw new ArgumentException("Value type is not an enum.", "enumValue");

			// ToString gives the member name. A combined or undefined value has no matching field,
			// so GetField returns null and the result is empty. For aliased values such as
			// DeNovoPro and Dnv4Pro, ToString gives only one of the names, so only that field is
			// inspected.
			FieldInfo field = t.GetField(enumValue.ToString(), BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly);
			if (field != null && field.IsLiteral)
			{
				return field.GetCustomAttributesData().Where(x => x.Constructor.DeclaringType.IsSubclassOf(typeof(TAttr)) || x.Constructor.DeclaringType == typeof(TAttr)).ToList();
			}
			return Enumerable.Empty<CustomAttributeData>();
		}
	}
}
