/*
 * Gives Execute.Initialize a delegate that runs actions on the dispatcher of the thread that calls
 * InitializeWithDispatcher.
 */
using System.Windows.Threading;
using ObnoTec.Localization;

namespace ObnoTec.Framework
{
	public static class ExecuteWpf
	{
		/// <summary>
		/// Initializes the synchronization with a WPF Dispatcher.
		/// </summary>
		/// <remarks>
		/// Call this method from your frontend.
		/// </remarks>
		public static void InitializeWithDispatcher()
		{
			// Captures the calling thread's dispatcher, so this must run on the UI thread. Actions
			// from other threads are queued with BeginInvoke, and their callers do not wait.
			var dispatcher = Dispatcher.CurrentDispatcher;
			Execute.Initialize(action =>
			{
				if (dispatcher.CheckAccess())
					// we are already on the correct thread
					action();
				else
					dispatcher.BeginInvoke(action);
			});
		}
	}
}
