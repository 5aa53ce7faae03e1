using System.Collections.Generic;
using System.Globalization;

namespace ObnoTec.Localization
{
	/// <summary>
	/// A source of translations for the current UI culture.
	/// </summary>
	public interface ITranslationProvider
	{
		/// <summary>
		/// The translation of a key, or null when the key is missing.
		/// </summary>
		object Translate(string key);

		IEnumerable<CultureInfo> Languages { get; }
	}
}
