/*
 * Base screen view model with overridable lifecycle hooks for the conductor, plus two commands
 * that output the screen's bound view. One prints it scaled onto a page, and the other renders it
 * to a JPEG file. Both work on the control held in boundView and use GetScreenName for the print
 * job name or the suggested file name.
 */
#nullable disable
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Resources;

namespace ObnoTec.Framework
{
	///<summary>
	/// The base class for all screen models
	///</summary>
	public abstract class ScreenViewModel : ViewModel, IScreen
	{
		public virtual void Activate() { }

		public virtual void Deactivate() { }

		public virtual bool CanClose()
		{
			return true;
		}

		public virtual void Close() { }

		/// <summary>
		/// Back and Cancel both route to Close, so overriding Close changes all three.
		/// </summary>
		public virtual void Back()
		{
			Close();
		}

		public virtual void Cancel()
		{
			Close();
		}

		protected virtual string GetScreenName()
		{
			return "screen";
		}

		//Print screen handler
		public void PrintScreen()
		{
			// The bound view must be a Control placed directly in a ContentControl, because it is
			// moved out and back during printing.
			var control = boundView as Control;

			var dialog = new PrintDialog();
			if (dialog.ShowDialog() == true)
			{
				var border = new Border
				{
					Padding = new Thickness(20),
					Width = control.ActualWidth + 40, //the 40 here is to offset the border by 20 on each side
					Height = control.ActualHeight + 40,
					VerticalAlignment = VerticalAlignment.Top,
					HorizontalAlignment = HorizontalAlignment.Left
				};

				// The factor is the smaller of 816 and 1056 divided by the border's sides. A 1000
				// by 500 control gives a 1040 by 540 border, which is wider, so factor =
				// min(816/540, 1056/1040) ≈ 1.015, and the result is turned a quarter turn.
				if (border.Width > border.Height)
				{
					//if we are wider than tall, we need to scale up the height and make it portrait
					var factor = Math.Min(816 / border.Height, 1056 / border.Width);
					var transforms = new TransformGroup();
					transforms.Children.Add(new ScaleTransform(factor, factor));
					transforms.Children.Add(new RotateTransform(90));
					border.LayoutTransform = transforms;
				}
				else
				{
					//otherwise we need to scale up the width
					var factor = Math.Min(816 / border.Width, 1056 / border.Height);
					border.LayoutTransform = new ScaleTransform(factor, factor);
				}

				//remove the control from this window. It cannot (properly) be printed if it is
				//still in this window
				var parent = control.Parent;
				((parent as ContentControl).Content) = null;

				// A visual can have only one parent, so the control can join the border only after
				// leaving its ContentControl.
				border.Child = control;

				//save the background color and replace it with white
				var oldBrush = control.Background;
				// White is used only for the PrintVisual call; the old brush and the original
				// parent are restored right after.
				control.Background = Brushes.White;

				//actually send the screen to the printer
				dialog.PrintVisual(border, GetScreenName());

				//restore background color
				control.Background = oldBrush;

				//restore control
				border.Child = null;
				(parent as ContentControl).Content = control;
			}
		}

		//Save screen handler
		public void SaveScreen()
		{
			string ext = ".jpg";
			// Spaces become underscores: the default name gives "screen.jpg", and "Daily summary"
			// gives "Daily_summary.jpg".
			string fileName = GetScreenName().Replace(' ', '_') + ext;

			var outputPath = Show.SaveFileDialog(fileName, ext, "");
			// Null means the dialog was cancelled, so nothing is written; File.Create overwrites
			// an existing file.
			if (outputPath != null)
			{
				var control = boundView as Control;
				// actual width might exceed maximum supported render texture size (4096 x 4096, guaranteed at least)
				// This will break the exe on old machines which have less max rendertexture widths

				int actualWidth = MathHelper.Clamp((int)control.ActualWidth, 100, 4096);
				int actualHeight = MathHelper.Clamp((int)control.ActualHeight, 100, 4096);
				RenderTargetBitmap bitmap = new RenderTargetBitmap(actualWidth, actualHeight, 96, 96, PixelFormats.Pbgra32);
				bitmap.Render(control);

				JpegBitmapEncoder jpegBitmapEncoder = new JpegBitmapEncoder();
				jpegBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmap));
				using (var fileStream = File.Create(outputPath))
				{
					jpegBitmapEncoder.Save(fileStream);
				}
			}
		}
	}
}
