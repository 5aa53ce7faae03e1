/*
 * Describes one exported column: a dotted property path, or a custom getter, read by reflection,
 * then optionally translated, formatted and given units. Csv uses GetName for headers, TryGetText
 * for cells and HasProperty to filter columns for a single object.
 */
using ObnoTec.Localization;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace ObnoTec
{
	public class CsvColumn
	{
		string name;
		string format;
		string units;
		string[] path;
		bool translate;
		private Func<object, object> get;

		public CsvColumn(string path, string name = null, string format = null, string units = null, bool translate = false, Func<object, object> get = null)
		{
			this.name = name ?? path;
			this.path = path.Split('.');
			this.format = format;
			this.units = units;
			this.translate = translate;
			this.get = get;
		}

		public string GetName()
		{
			var parts = name.Split('.');
			return string.Join(" ", parts.Select(p => Translate.String(p)));
		}

		/// <summary>
		/// Each path step reads the property from the current value's runtime type, and a missing
		/// property or a null value yields "". With format "0.00" and units "mA", 2.5 becomes "2.50
		/// mA".
		/// </summary>
		public string GetText(object row)
		{
			var value = row;
			if (get != null)
			{
				value = get(row);
			}
			else
			{
				foreach (var part in path)
				{
					value = GetPropertyValue(value, part);
					if (value == null) return "";
				}
			}

			if (translate) value = Translate.String(value);
			if (format != null) value = string.Format("{0:" + format + "}", value);
			if (value != null && units != null) value = string.Format("{0} {1}", value, units);
			return (value?.ToString() ?? "").Trim();
		}

		public string TryGetText(object row)
		{
			try
			{
				return GetText(row);
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Checks the declared property types along the path; a custom getter is not consulted.
		/// </summary>
		public bool HasProperty(Type type)
		{
			foreach (var part in path)
			{
				type = GetPropertyType(type, part);
				if (type == null) return false;
			}
			return true;
		}

		private object GetPropertyValue(object obj, string property)
		{
			var prop = obj.GetType(). GetProperty(property);
			return prop != null ? prop.GetValue(obj, null) : null;
		}

		private Type GetPropertyType(Type type, string property)
		{
			var prop = type.GetProperty(property);
			return prop != null ? prop.PropertyType : null;
		}

	}
}
