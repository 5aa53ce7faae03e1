/*
 * Bindable source whose Value is the current translation of one key. On each language change it
 * reports Value as changed, so bindings read it again.
 */
#nullable enable
using System.Windows;

namespace ObnoTec.Localization
{
	///<summary>
	/// Represents a string containg the requested LocString key
	///</summary>
	public class TranslationData : NotifyPropertyChanged, IWeakEventListener, System.IDisposable
	{
		string? _key;

		///<summary>
		/// The translated value, can be a string or stream
		///</summary>
		public object? Value
		{
			// Looked up on every read and never cached, so a read after a language switch already
			// returns the new text.
			get { return TranslationManager.Instance.Translate(_key ?? ""); }
		}

		public TranslationData(string? key)
		{
			_key = key;
			// The registration is weak, so an instance that is never disposed can still be
			// collected; Dispose removes it explicitly.
			LanguageChangedEventManager.AddListener(TranslationManager.Instance, this);
		}

		~TranslationData()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing) LanguageChangedEventManager.RemoveListener(TranslationManager.Instance, this);
		}

		public bool ReceiveWeakEvent(
			System.Type managerType,
			object? sender,
			System.EventArgs e)
		{
			// Returning false for any other manager type tells the weak event system that the
			// event was not handled.
			if (managerType == typeof(LanguageChangedEventManager))
			{
				NotifyChange(() => Value);
				return true;
			}

			return false;
		}
	}
}
