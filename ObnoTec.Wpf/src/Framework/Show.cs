/*
 * Static entry point for user-facing navigation and dialogs: opening screens in the shell, showing
 * window view models modally over the main window, file, folder and print dialogs, and translated
 * message boxes. MainWindow and Shell are static state that must be assigned before any of this is
 * used. Message texts are keys that are translated first and then formatted with the arguments.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using ObnoTec.Localization;
using DialogResult = System.Windows.Forms.DialogResult;

namespace ObnoTec.Framework
{
	///<summary>
	/// All Show methods allow for IScreens and IWindows to be activated
	///</summary>
	public static class Show
	{
		///<summary>
		/// The root window of the application
		///</summary>
		public static Window MainWindow { get; set; } = null!;

		///<summary>
		/// The current shell
		///</summary>
		public static IShell Shell { get; set; } = null!;

		///<summary>
		/// Set active screen to new screen
		///</summary>
		public static void Screen(IScreen screen, bool forceClose = false)
		{
			Shell.OpenScreen(screen, forceClose);
		}

		///<summary>
		/// Activate window and show it on top of MainWindow.
		/// If window is IWindow&lt;TResult&gt;, The result is returned
		///</summary>
		public static void Window(IWindow window)
		{
			if (window == null) return;
			window.Activate();
			// The view model is activated before its view is located and bound; the located view
			// must be a Window.
			var _window = ViewLocator.Locate(window) as Window;
			ViewModelBinder.Bind(window as ViewModel, _window);
			// A close is cancelled while CanClose is false, and Deactivate runs only for a close
			// that goes through.
			_window!.Closing += (s, e) => { if (!window.CanClose()) e.Cancel = true; else window.Deactivate(); };
			_window.Owner = MainWindow;
			// Blocks until the window closes, which is why the generic overload can read Result
			// right after this call.
			_window.ShowDialog();
		}

		///<summary>
		/// Activate window and show it on top of MainWindow.
		/// If window is IWindow&lt;TResult&gt;, The result is returned
		///</summary>
		public static T Window<T>(IWindow<T> window)
		{
			if (window == null) return default(T)!;


			Window(window);

			return window.Result;
		}

		/// <summary>
		/// Shows the save file dialog.
		/// </summary>
		/// <returns>Path choosen by user or null if operation was stopped</returns>
		public static string? SaveFileDialog(string fileName = "", string ext = "", string filter = "")
		{
			string desktopFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);

			var dialog = new Microsoft.Win32.SaveFileDialog
			{
				FileName = fileName,
				AddExtension = true,
				DefaultExt = ext,
				Filter = filter,
				InitialDirectory = desktopFolder
			};

			if (dialog.ShowDialog() == true)
			{
				var fileResult = dialog.FileName;
				// Adds ext when the chosen name lacks it: "scan" with ".jpg" becomes "scan.jpg".
				// An empty ext matches every name, so the name is kept. Null means the user
				// cancelled.
				fileResult = fileResult.EndsWith(ext) ? fileResult : fileResult + ext;
				return fileResult;
			}

			return null;
		}

		/// <summary>
		/// Shows the open file dialog.
		/// </summary>
		public static string? OpenFileDialog(string? initialDirectory = null, string filter = "")
		{
			string desktopFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);

			var dialog = new Microsoft.Win32.OpenFileDialog
			{
				InitialDirectory = initialDirectory ?? desktopFolder,
				Filter = filter,
			};

			if (dialog.ShowDialog() == true)
			{
				return dialog.FileName;
			}

			return null;
		}

		public static string? OpenFolderDialog(string? initialDirectory = null)
		{
			string desktopFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
			// Uses the Windows Forms folder dialog, so success is DialogResult.OK rather than
			// true.
			var dialog = new FolderBrowserDialog
			{
				SelectedPath = initialDirectory ?? desktopFolder,
				ShowNewFolderButton = true
			};

			if (dialog.ShowDialog() == DialogResult.OK)
			{
				return dialog.SelectedPath;
			}

			return null;
		}

		/// <summary>
		/// Opens the native print dialog.
		/// </summary>
		public static void PrintDialog(DocumentPaginator document)
		{
			var dialog = new System.Windows.Controls.PrintDialog
			{
				PageRangeSelection = PageRangeSelection.AllPages,
				UserPageRangeEnabled = true
			};

			// The user may choose a page range; the print job gets an empty description.
			if (dialog.ShowDialog() == true)
				dialog.PrintDocument(document, "");
		}

		///<summary>
		/// Closes a window or screen
		///</summary>
		public static void Close(IWindow window)
		{
			// Closes only when the view model's bound view is a Window; otherwise nothing happens.
			var _window = (window as ViewModel)!.boundView as Window;
			if (_window != null)
				_window.Close();
		}

		///<summary>
		/// Shows a message box with a question and yes/no options
		///</summary>
		public static bool Confirmation(string textKey, params object[] args)
		{
			// The caption key is the text key plus "Caption"; only a Yes answer returns true.
			return MessageBox(textKey, textKey + "Caption", MessageBoxButton.YesNo, MessageBoxImage.Question, args) == MessageBoxResult.Yes;
		}

		///<summary>
		/// Shows a message box with some warning text
		///</summary>
		public static void Warning(string textKey, params object[] args)
		{
			// Warnings and errors share the caption key "Error" and differ only in their icon.
			MessageBox(textKey, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation, args);
		}

		///<summary>
		/// Shows a message box with some error text
		///</summary>
		public static void Error(string textKey, params object[] args)
		{
			MessageBox(textKey, "Error", MessageBoxButton.OK, MessageBoxImage.Error, args);
		}

		///<summary>
		/// Shows a message box with some generic text
		///</summary>
		public static void Notice(string textKey, params object[] args)
		{
			MessageBox(textKey, textKey + "Caption", MessageBoxButton.OK, MessageBoxImage.Information, args);
		}

		static MessageBoxResult MessageBox(string textKey, string captionKey, MessageBoxButton buttons, MessageBoxImage icon, object[] args)
		{
			var translatedText = SafeFormat(Localization.Translate.String(textKey), args);
			// When the caption key has no entry, the caption falls back to the translated message.
			// For "DeleteItem" with no "DeleteItemCaption" resource, the caption repeats the
			// message text. Both strings are formatted with the same arguments.
			var translatedCaption = SafeFormat(Localization.Translate.String(captionKey, translatedText), args);
			// Carriage returns and tabs are dropped and line feeds become spaces, so the caption
			// stays on one line.
			translatedCaption = translatedCaption.Replace("\r", "").Replace("\t", "").Replace("\n", " ");

			return System.Windows.MessageBox.Show(translatedText, translatedCaption, buttons, icon);
		}

		static string SafeFormat(string format, object[] args)
		{
			try
			{
				// A text such as "Value {0}" given no arguments throws inside string.Format; the
				// unformatted text is then shown as it is.
				return string.Format(format, args);
			}
			catch { return format; }
		}
	}
}
