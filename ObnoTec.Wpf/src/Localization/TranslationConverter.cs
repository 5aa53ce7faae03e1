/*
 * One-way value converter that uses the bound value's text as a translation key.
 */
#nullable enable
using System;
using System.Globalization;
using System.Windows.Data;

namespace ObnoTec.Localization
{
	///<summary>
	/// Provides a way to translate any value in a binding
	///</summary>
	public class TranslationConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		{
			// The result may be a string or a stream from the provider, or null for a blank key;
			// brackets and tags are handled by TranslationManager.
			return TranslationManager.Instance.Translate(value?.ToString()!)!;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
