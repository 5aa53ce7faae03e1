/*
 * Wraps a CultureInfo to expose its two-letter code, English and native names, and a flag image
 * path for language menus.
 */
using System.Globalization;

namespace ObnoTec.Models
{
	public class Language
	{
		CultureInfo culture;

		public CultureInfo Culture
		{
			get { return culture; }
		}

		public string Id
		{
			get { return culture.TwoLetterISOLanguageName; }
		}

		public string Name
		{
			get { return culture.EnglishName; }
		}

		public string NativeName
		{
			get { return culture.NativeName; }
		}

		public string FlagPath
		{
			// For German ("de") this yields "/Images/Flags/de.png".
			get { return string.Format("/Images/Flags/{0}.png", culture.TwoLetterISOLanguageName); }
		}

		public Language(string name)
		{
			this.culture = new CultureInfo(name);
		}

		public Language(CultureInfo culture)
		{
			this.culture = culture;
		}

		public override string ToString()
		{
			return Name;
		}

	}
}
