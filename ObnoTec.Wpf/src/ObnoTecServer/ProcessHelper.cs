/*
 * Starts a new instance of this executable, waits a second, then shuts the current one down.
 */
using System.Diagnostics;
using System.Windows;

namespace ObnoTecServer
{
	public static class ProcessHelper
	{
		public static void RestartApplication()
		{
			Process.Start(System.Environment.ProcessPath);
			System.Threading.Thread.Sleep(1000);
			Application.Current.Shutdown();
		}

	}
}
