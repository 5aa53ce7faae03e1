/*
 * Relays TranslationManager.LanguageChanged to listeners through WPF's weak event mechanism, so
 * translation objects can be collected while the manager stays alive. Listeners register through
 * the static methods. The base class calls StartListening when a source gets its first listener
 * and StopListening when none remain, and it routes each delivered event to every listener's
 * ReceiveWeakEvent.
 */
#nullable enable
using System;
using System.Windows;

namespace ObnoTec.Localization
{
	///<summary>
	/// A weak event manager for any object that can trigger a change of language.
	/// See: http://msdn.microsoft.com/en-us/library/aa970850.aspx
	///</summary>
	public class LanguageChangedEventManager : WeakEventManager
	{
		static LanguageChangedEventManager CurrentManager
		{
			// Creates the manager on first use and registers it with the base class, so every call
			// shares one listener table.
			get
			{
				Type managerType = typeof(LanguageChangedEventManager);
				LanguageChangedEventManager? currentManager = (LanguageChangedEventManager?)GetCurrentManager(managerType);

				// at first use, create and register a new manager
				if (currentManager == null)
				{
					currentManager = new LanguageChangedEventManager();
					SetCurrentManager(managerType, currentManager);
				}

				return currentManager;
			}
		}

		public static void AddListener(TranslationManager source, IWeakEventListener listener)
		{
			CurrentManager.ProtectedAddListener(source, listener);
		}

		public static void RemoveListener(TranslationManager source, IWeakEventListener listener)
		{
			CurrentManager.ProtectedRemoveListener(source, listener);
		}

		/// <summary>
		/// Event handler for the LanguageChanged event. Just passes the received event on to the base 
		/// class, which takes care of delivering it to all interested listeners.
		/// </summary>
		void OnLanguageChanged(object? sender, EventArgs e)
		{
			DeliverEvent(sender, e);
		}

		/// <summary>
		/// Start listening for the LanguageChanged event on the given object. Part of the base class 
		/// implementation.
		/// </summary>
		protected override void StartListening(object source)
		{
			TranslationManager typedSource = (TranslationManager)source;
			// The handler on the source is strong; only the listeners are held weakly.
			typedSource.LanguageChanged += new EventHandler(OnLanguageChanged);
		}

		/// <summary>
		/// Stop listening for the LanguageChanged event on the given object. Part of the base class 
		/// implementation.
		/// </summary>
		protected override void StopListening(object source)
		{
			TranslationManager typedSource = (TranslationManager)source;
			// A new delegate for the same instance method compares equal, so this removes the
			// handler that StartListening added.
			typedSource.LanguageChanged -= new EventHandler(OnLanguageChanged);
		}
	}
}
