/*
 * Wraps TranslationManager's cultures as Language models, switches the current language by
 * two-letter code, and fills a menu with one item per available language.
 */
using ObnoTec.Localization;
using ObnoTec.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ObnoTec
{
	public static class LanguageHelper
	{
		public static Language GetCurrentLanguage()
		{
			var culture = TranslationManager.Instance.CurrentLanguage;
			return new Language(culture);
		}

		public static IEnumerable<Language> GetLanguages()
		{
			var cultures = TranslationManager.Instance.Languages;
			return cultures.Select(c => new Language(c)).ToList();
		}

		public static void SetLanguage(string code)
		{
			var languages = TranslationManager.Instance.Languages;
			// An unknown code leaves the current language unchanged.
			var lang = languages.SingleOrDefault(c => c.TwoLetterISOLanguageName == code);
			if (lang != null) TranslationManager.Instance.CurrentLanguage = lang;
		}

		/// <summary>
		/// Initializes menu items for languages.
		/// </summary>
		public static void SetupLanguagesMenu(MenuItem root, Action<Language> callback = null)
		{
			// Rebuilds the menu from scratch. Each item stores the two-letter code in Tag and
			// shows the native name with the flag image; on click it sets the language and then
			// calls the callback, ignoring any exception.
			var langs = LanguageHelper.GetLanguages();
			root.Items.Clear();
			foreach (var l in langs)
			{
				var lang = l;// Needed for event handler

				var mi = new MenuItem();
				mi.Tag = lang.Culture.TwoLetterISOLanguageName;
				mi.Header = new TextBlock { Text = l.NativeName };
				mi.Icon = new Image { Source = new BitmapImage(new Uri(l.FlagPath, UriKind.Relative)) };
				mi.Click += (s, ev) =>
				{
					try
					{
						TranslationManager.Instance.CurrentLanguage = lang.Culture;
						if (callback != null) callback(lang);
					}
					catch { }
				};
				root.Items.Add(mi);
			}
		}
	}
}
