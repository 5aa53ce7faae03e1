/*
 * Static helpers turn keys or arbitrary objects into translated strings, image streams or live WPF
 * bindings, all resolved through the single TranslationManager instance. An object whose type has
 * a registered handler is first mapped to a key and a fallback text; any other object is
 * translated by its ToString text.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace ObnoTec.Localization
{
	///<summary>
	/// Provides a string with the requested translation
	///</summary>
	public static class Translate
	{
		/// <summary>
		/// Handlers are matched on the exact runtime type, so a subclass of a registered type does
		/// not match and falls back to its ToString text.
		/// </summary>
		static Dictionary<Type, Func<object, Tuple<string,string>>> translateHandlers = new Dictionary<Type, Func<object, Tuple<string,string>>>();

		///<summary>
		/// The field whose localized value you require
		///</summary>
		public static string String(object key)
		{
			if (key == null) return null!;
			if (translateHandlers.TryGetValue(key.GetType(), out Func<object, Tuple<string, string>>? handler))
			{
				var data = handler(key);
				return String(data.Item1, data.Item2);
			}
			else
			{
				return String(key.ToString());
			}
		}

		///<summary>
		/// String format from translation system
		///</summary>
		public static string Format(string format, params object[] args)
		{
			// The formatted string is what gets translated, not the format, so the arguments
			// become part of the key.
			return String(string.Format(format, args));
		}

		///<summary>
		/// The field whose localized value you require
		///</summary>
		public static string String(string key)
		{
			// A blank key, or a result that is not a string, such as a stream, yields an empty
			// string.
			return TranslationManager.Instance.Translate(key) as string ?? "";
		}

		public static string String(string key, string defaultValue)
		{
			// Unlike the one-argument overload, the key is not split on brackets, and a missing
			// entry yields defaultValue instead of a marked key.
			return TranslationManager.Instance.TryTranslate(key, defaultValue) as string ?? "";
		}

		///<summary>
		/// Returns an image file based on the requested translation
		///</summary>
		public static Stream Stream(string key)
		{
			return (TranslationManager.Instance.Translate(key) as Stream)!;
		}

		public static Binding Binding(string key)
		{
			return new Binding("Value")
			{
				Source = new TranslationData(key),
				Mode = BindingMode.OneWay
			};
		}

		public static void AddTranslateHandler<T>(Func<object, Tuple<string, string>> handler)
		{
			// Registering a second handler for the same type throws, because Dictionary.Add
			// rejects duplicate keys.
			translateHandlers.Add(typeof(T), handler);
		}

	}
}
