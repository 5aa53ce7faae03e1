/*
 * Opens WPF resource streams from the entry assembly by relative path, and decodes byte arrays
 * into frozen bitmaps.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Resources;
using System.Windows.Media.Imaging;

namespace ObnoTec
{
	public static class ResourceHelper
	{
		/// <summary>
		/// Provides access to logo file.
		/// </summary>
		public static Stream GetDefaultLogoImage()
		{
			return GetStream("Images/CompanyLogo.png");
		}

		/// <summary>
		/// Provides access to stim pattern file.
		/// </summary>
		public static Stream GetStimPatternImage()
		{
			return GetStream("Images/StimPattern.png");
		}

		/// <summary>
		/// Provides access to a Resource file.
		/// 
		/// Usage: var stream = ResourceHelper.GetStream("Icons/SpeechEnable.png");
		/// </summary>
		public static Stream GetStream(string uriString)
		{
			string assembly = Assembly.GetEntryAssembly().GetName().Name;
			Uri uri = new Uri(string.Format("pack://application:,,,/{0};component/{1}", assembly, uriString));
			StreamResourceInfo sri = Application.GetResourceStream(uri);
			return sri.Stream;
		}

		public static BitmapImage LoadImage(byte[] imageData)
		{
			// Null or empty data gives null instead of an image.
			if (imageData == null || imageData.Length == 0) return null;

			var image = new BitmapImage();
			using (var mem = new MemoryStream(imageData))
			{
				mem.Position = 0;
				image.BeginInit();
				image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
				// OnLoad decodes during EndInit, so the memory stream can be disposed afterwards;
				// Freeze then lets other threads use the image.
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.UriSource = null;
				image.StreamSource = mem;
				image.EndInit();
			}
			image.Freeze();
			return image;
		}

	}
}
