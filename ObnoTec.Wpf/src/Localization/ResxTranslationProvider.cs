/*
 * Translation provider backed by compiled resources for a given base name and assembly, offering a
 * fixed list of cultures.
 */
#nullable enable
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace ObnoTec.Localization
{
	public class ResxTranslationProvider : ITranslationProvider
	{
		private readonly ResourceManager _resourceManager;

		public ResxTranslationProvider(string baseName, Assembly assembly)
		{
			_resourceManager = new ResourceManager(baseName, assembly);
		}

		public object? Translate(string key)
		{
			if (key == null) return null;
			// ResourceManager resolves against the current thread's UI culture and returns null
			// for an unknown key, which TranslationManager then turns into a marked key.
			return _resourceManager.GetObject(key);
		}

		private static string[] languages = new[] { "zh", "cs", "da", "de", "en", "es", "fr", "hr", "it", "nl", "pl", "pt", "fi", "sv", "sl" };

		/// <summary>
		/// New CultureInfo objects are built on every enumeration.
		/// </summary>
		public IEnumerable<CultureInfo> Languages => languages.Select(x => new CultureInfo(x));
	}
}
