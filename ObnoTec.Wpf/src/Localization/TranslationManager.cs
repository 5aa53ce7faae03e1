/*
 * Singleton that resolves keys through a replaceable ITranslationProvider, follows the current
 * thread's UI culture and raises LanguageChanged when the language is switched. Translate accepts
 * either a whole key or text containing bracketed keys. Every string result then has the
 * registered tags substituted, and missing keys come back visibly marked.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace ObnoTec.Localization
{
	///<summary>
	/// Provides text and/or images based on a specific language
	///</summary>
	public class TranslationManager
	{
		static TranslationManager _translationManager = null!;
		/// <summary>
		/// Literal substrings replaced in every translated string; AddTag throws on a duplicate
		/// key.
		/// </summary>
		readonly Dictionary<string, string> tags = new Dictionary<string, string>();

		public event EventHandler LanguageChanged = (a, b) => { };

		public ITranslationProvider? TranslationProvider
		{
			get;
			set;
		}

		public CultureInfo CurrentLanguage
		{
			get => Thread.CurrentThread.CurrentUICulture;
			set
			{
				// Only the calling thread's UI culture changes, and listeners are told only when
				// the new culture actually differs.
				if (!value.Equals(Thread.CurrentThread.CurrentUICulture))
				{
					Thread.CurrentThread.CurrentUICulture = value;
					OnLanguageChanged();
				}
			}
		}

		public IEnumerable<CultureInfo> Languages => TranslationProvider != null ? TranslationProvider.Languages : Enumerable.Empty<CultureInfo>();

		public static TranslationManager Instance
		{
			get
			{
				// The instance is created on first access.
				if (_translationManager == null) _translationManager = new TranslationManager();
				return _translationManager;
			}
		}

		public void AddTag(string key, string value)
		{
			tags.Add(key, value);
		}

		public object? Translate(string key)
		{
			object? translated = null;
			if (!string.IsNullOrWhiteSpace(key))
			{
				// Every [key] span is replaced by the text of its translation, and the surrounding
				// text is kept: with "Name" missing, "Dear [Name]:" becomes "Dear !Name!:".
				// Without brackets the whole key is looked up, so a stream result can pass
				// through.
				if (key.Contains('['))
					translated = Regex.Replace(key, @"\[(.+?)\]", m => TranslateOneKey(m.Groups[1].Value).ToString());
				else
					translated = TranslateOneKey(key);
			}

			// A blank key arrives here as null and comes back as null.
			return ParseTranslation(translated);
		}

		public object? TryTranslate(string key, string defaultValue)
		{
			var res = (object?)defaultValue;
			if (TranslationProvider != null)
			{
				var t = TranslationProvider.Translate(key);
				if (t != null) res = t;
			}

			return ParseTranslation(res);
		}

		private object? ParseTranslation(object? translated)
		{
			var translatedStr = translated as string;
			if (translatedStr == null) return translated;

			foreach (var tag in tags)
				translatedStr = translatedStr.Replace(tag.Key, tag.Value);

			return translatedStr;
		}

		private object TranslateOneKey(string key)
		{
			if (TranslationProvider != null)
			{
				var t = TranslationProvider.Translate(key);
				if (t != null) return t;
			}

			// A missing key and an absent provider both give the key wrapped in exclamation marks,
			// for example "!Save!".
			return $"!{key}!";
		}

		private void OnLanguageChanged()
		{
			LanguageChanged(this, EventArgs.Empty);
		}
	}
}
