/*
 * Gives application-wide facts read from the version and custom attributes of one assembly, plus
 * data paths under the common app-data folder, and reports exceptions. InitializeAssembly must run
 * before any version or attribute property is read, since each of these reads the static assembly
 * field through GetVersion or GetAssemblyValue. HandleException logs an exception and then shows
 * its message in an error box. LogException appends the exception with a timestamp to the error
 * log file and posts it, together with the text from GetApplicationState, to the SubmitError
 * address under Url.
 */
using ObnoTec;
using ObnoTec.Localization;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace ObnoTec
{
	public class FrameworkApplication : Application
	{
		private static Assembly assembly;

		/// <summary>
		/// Path to a file where unhadled exceptions are logged.
		/// </summary>
		public static string ErrorLogPath => PathHelper.CommonAppData("Errors.txt");
		/// <summary>
		/// Path to a file with all config data.
		/// </summary>
		public static string ConfigPath => PathHelper.CommonAppData("Config.xml");
		/// <summary>
		/// Path to a folder with temporary files.
		/// </summary>
		public static string TempPath => PathHelper.CommonAppData("Temp");
		/// <summary>
		/// With Title Demo and version 2.3.4 this is the folder Installer/Demo 2.3.4 under the
		/// common app-data folder.
		/// </summary>
		public static string InstallerPath => PathHelper.CommonAppData(Path.Combine("Installer", Title + " " + FullVersion));

		public static bool IsRestarting { get; set; }

		public static string Version
		{
			get
			{
				var v = GetVersion();
				return v.Major + "." + v.Minor;
			}
		}

		public static string FullVersion
		{
			get
			{
				var v = GetVersion();
				return v.Major + "." + v.Minor + "." + v.Build;
			}
		}

		public static string InformationalVersion
		{
			get
			{
				// A missing attribute makes GetAssemblyValue return null, which becomes an empty
				// string here and in the other text properties.
				return GetAssemblyValue<AssemblyInformationalVersionAttribute, string>(a => a.InformationalVersion) ?? "";
			}
		}

		public static string UpdatesVersion
		{
			get
			{
				var v = GetVersion();
				return v.Major + "." + v.Minor + "." + v.Build;
			}
		}

		public static string Title
		{
			get
			{
				return GetAssemblyValue<AssemblyProductAttribute, string>(a => a.Product) ?? "";
			}
		}

		public static string GTIN
		{
			get
			{
				return GetAssemblyValue<AssemblyGTINAttribute, string>(a => a.GTIN) ?? "";
			}
		}

		public static string Url
		{
			get
			{
				return GetAssemblyValue<AssemblyUrlAttribute, string>(a => a.Url) ?? "";
			}
		}

		public static string SupportUrl
		{
			get
			{
				return GetAssemblyValue<AssemblySupportUrlAttribute, string>(a => a.Url) ?? "";
			}
		}

		public static string Name
		{
			get
			{
				return GetAssemblyValue<AssemblyTitleAttribute, string>(a => a.Title) ?? "";
			}
		}

		public static string Company
		{
			get
			{
				return GetAssemblyValue<AssemblyCompanyAttribute, string>(a => a.Company) ?? "";
			}
		}

		public static int BrandColor
		{
			get
			{
				// Gives 0 when the attribute is missing.
				return GetAssemblyValue<AssemblyBrandColorAttribute, int>(a => a.Color);
			}
		}
		public static bool IsRalveTro
		{
			get
			{
				return GetAssemblyValue<AssemblyRalveTro, bool>(a => a?.IsRalveTro ?? false);
			}
		}

		/// <summary>
		/// Null when the running Application is not a FrameworkApplication.
		/// </summary>
		public static FrameworkApplication CurrentApp => Current as FrameworkApplication;

		
		public static Version GetVersion()
		{
			return assembly.GetName().Version;
		}

		public static V GetAssemblyValue<T,V>(Func<T,V> func)
			where T : Attribute
		{
			// Only the first attribute of type T declared on the assembly itself counts; when none
			// exists, func is not called and default(V) is returned.
			return assembly.GetCustomAttributes(typeof(T), false).FirstOrDefault() is T a ? func(a) : default(V);
		}

		public void HandleException(Exception e)
		{
			try
			{
				LogException(e);
				var message = e.Message;
				MessageBox.Show(message, Translate.String("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
			}
		}

		public void LogException(Exception e)
		{
			try
			{
				// Such exceptions are neither written nor posted, though HandleException still
				// shows their message.
				if (e is DoNotLogException)
					return;

				string data = e.ToString();
				string state = GetApplicationState();

				if (!File.Exists(ErrorLogPath))
					File.WriteAllText(ErrorLogPath, "");

				string text = DateTime.Now + Environment.NewLine + data + Environment.NewLine + Environment.NewLine;
				File.AppendAllText(ErrorLogPath, text);

				// The address is Url with SubmitError appended directly, and the report puts the
				// application state before the exception text.
				WebHelper.HttpPostAsync(Url + "SubmitError", new
				{
					Application = Title,
					Version = FullVersion,
					Data = state + Environment.NewLine + Environment.NewLine + data
				});
			}
			catch
			{
				// Logging an error must not raise another one, e.g. when the error server is unreachable
			}
		}

		public static void InitializeAssembly(Assembly _assembly)
		{
			assembly = _assembly;
		}

		/// <summary>
		/// Empty by default; an override supplies text that is sent ahead of the exception in each
		/// posted report.
		/// </summary>
		protected virtual string GetApplicationState()
		{
			return "";
		}

	}
}
