/*
 * Translates keys from an in-memory dictionary, returning the key itself when it is missing, and
 * reports English as its only language.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ObnoTec.Localization
{
	public class DictionaryTranslationProvider : ITranslationProvider
	{
		Dictionary<string, string> dictionary = new Dictionary<string, string>();

		public void AddTranslation(string key, string value)
		{
			// Dictionary.Add throws on a duplicate key.
			dictionary.Add(key, value);
		}

		public object Translate(string key)
		{
			string value;
			if (dictionary.TryGetValue(key, out value))
				return value;
			return key;
		}

		public IEnumerable<CultureInfo> Languages => new CultureInfo[] { new CultureInfo("en") };
	}
}
