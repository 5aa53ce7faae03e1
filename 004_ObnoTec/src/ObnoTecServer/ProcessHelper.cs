using System.Windows;
using ProcessStart = System.Diagnostics.Process;

namespace ObnoTecServer
{
	public static class ProcessHelper
	{
		public static void RestartApplication()
		{
			ProcessStart.Start(System.Environment.ProcessPath);
			System.Threading.Thread.Sleep(1000);
			Application.Current.Shutdown();
		}

	}
}
