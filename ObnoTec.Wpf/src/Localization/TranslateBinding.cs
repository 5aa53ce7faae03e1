/*
 * Binding subclass usable in XAML as a one-way binding to the translated Value of its Key.
 */
#nullable enable
using System.Windows.Data;

namespace ObnoTec.Localization
{
	///<summary>
	/// Markup extension which provides translated text
	///</summary>
	public class TranslateBinding : Binding
	{

		string? _key;

		public TranslateBinding() : base("Value")
		{
			Mode = BindingMode.OneWay;
		}

		///<summary>
		/// The translation key for the desired localized value
		///</summary>
		public string? Key
		{
			get { return _key; }
			set
			{
				if (_key != value)
				{
					_key = value;
					// Each new key replaces the source with a fresh TranslationData; setting the
					// same key again keeps the existing source.
					Source = new TranslationData(_key);
				}
			}
		}
	}
}
