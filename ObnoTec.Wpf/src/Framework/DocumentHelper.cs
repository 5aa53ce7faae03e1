/*
 * Turns release-note text into a list of versions with their change lines, and renders that list,
 * or an error message, as a WPF FlowDocument. The parser works line by line: any line holding a
 * three-part number starts a new version, and dash lines are collected under the most recent one.
 * A second helper shows and closes one tiny transparent window shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ObnoTec.Localization;

namespace ObnoTec.Framework
{
	public static class DocumentHelper
	{
		public static List<ChangelogVersion> ParseChangelog(string changelog)
		{
			if (string.IsNullOrEmpty(changelog))
			{
				return new List<ChangelogVersion>();
			}

			// Normalize line endings
			string normalizedChangelog = changelog.Replace("\r\n", "\n").Replace("\r", "\n");
			string[] lines = normalizedChangelog.Split(new[] { "\n" }, StringSplitOptions.None);

			var versions = new List<ChangelogVersion>();
			// Stays null until the first header, so dash lines before it are dropped.
			ChangelogVersion currentVersion = null;

			foreach (string line in lines)
			{
				string trimmedLine = line.Trim();
				if (string.IsNullOrEmpty(trimmedLine))
				{
					continue;
				}

				// Version header: must contain 1.5.3 pattern
				Match versionMatch = Regex.Match(trimmedLine, @"\d+\.\d+\.\d+");
				// The header test runs first, so a dash line containing a number such as 1.2.3
				// also starts a new version. Only the first match counts: "Release 2.4.10 (was
				// 2.4.9)" gives version 2.4.10.
				if (versionMatch.Success)
				{
					// New version found
					try
					{
						string versionString = versionMatch.Groups[0].Value;
						// Parsing fails when a part is too large for an int. The catch then clears
						// currentVersion, so dash lines up to the next header are discarded.
						var version = Version.Parse(versionString);
						currentVersion = new ChangelogVersion
						{
							Version = version,
							Changes = new List<string>()
						};
						versions.Add(currentVersion);
					}
					catch (Exception)
					{
						// If we can't parse the version, treat it as a regular line
						currentVersion = null;
					}
				}
				else if (trimmedLine.StartsWith("-") && currentVersion != null)
				{
					// Change item: remove first "-" and whitespace
					string change = trimmedLine.Substring(1).Trim();
					// A line that is only "-" adds nothing.
					if (!string.IsNullOrEmpty(change))
					{
						currentVersion.Changes.Add(change);
					}
				}
			}

			return versions;
		}

		public static FlowDocument CreateChangelogDocument(string changelog, bool ralveTro)
		{
			var versions = ParseChangelog(changelog);

			var changelogDocument = new FlowDocument();

			if (versions.Count == 0)
			{
				// Shown only when no version was parsed at all; if ralveTro skips every version,
				// the document stays empty.
				changelogDocument.Blocks.Add(new Paragraph(new Run("No changelog entries found.")));
				return changelogDocument;
			}

			// Build the document
			foreach (var versionEntry in versions)
			{
				// With ralveTro, versions whose build number is below 100 are left out.
				var version = versionEntry.Version;
				
				// Filter versions if ralveTro is true
				if (ralveTro && version.Build < 100)
				{
					continue;
				}

				// Create version heading
				string productName = FrameworkApplication.Title;
				// With ralveTro, version 2.3.105 is shown as "v1.3.5" after
				// FrameworkApplication.Title; without it, the same version shows "v2.3.105".
				string versionText = string.Format("{0} v{1}.{2}.{3}",
					productName,
					ralveTro ? 1 : version.Major,
					version.Minor,
					ralveTro ? version.Build - 100 : version.Build);

				// Create version header paragraph
				var headerParagraph = new Paragraph(new Bold(new Run(versionText)));
				changelogDocument.Blocks.Add(headerParagraph);

				// Create change list paragraph
				var changesParagraph = new List();
				// Each version gets a bold heading paragraph followed by a List block with one
				// item per change, in changelog order.
				changelogDocument.Blocks.Add(changesParagraph);

				// Add change items
				foreach (string change in versionEntry.Changes)
				{
					changesParagraph.ListItems.Add(new ListItem(new Paragraph(new Run(change))));
				}
			}

			return changelogDocument;
		}

		public static FlowDocument CreateErrorDocument(string errorMessage)
		{
			var document = new FlowDocument();

			var errorColor = Colors.Red;
			var errorRun = new Run(errorMessage)
			{
				Foreground = new SolidColorBrush(errorColor)
			};

			document.Blocks.Add(new Paragraph(errorRun));

			return document;
		}

		public class ChangelogVersion
		{
			public Version Version { get; set; }
			public List<string> Changes { get; set; }
		}
	}

	public static class WindowsHelper
	{
		static object bugWindowLocker = new object();

		/// <summary>
		/// Created once under the lock and reused by every later call: a one-pixel, transparent
		/// window at the screen's top-left that does not appear in the taskbar.
		/// </summary>
		static Window bugWindow = null;

		public static void ShowBugWindow()
		{
			lock (bugWindowLocker)
			{
				if (bugWindow == null)
				{
					bugWindow = new Window
					{
						AllowsTransparency = true,
						Background = Brushes.Transparent,
						WindowStyle = WindowStyle.None,
						Top = 0,
						Left = 0,
						Width = 1,
						Height = 1,
						ShowInTaskbar = false
					};
				}
				bugWindow.Show();
			}
		}

		public static void CloseBugWindow()
		{
			lock (bugWindowLocker)
			{
				// Does nothing if the window was never created; a closed window cannot be shown again.
				bugWindow?.Close();
				bugWindow = null;
			}
		}
	}
}
