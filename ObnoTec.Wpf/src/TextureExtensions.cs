/*
 * Draws a 512-pixel square hatch pattern of translucent gray diagonal bands over a color, and can
 * encode it as BMP into a Direct3D 9 texture.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using SlimDX.Direct3D9;

namespace ObnoTec
{
	public static class TextureExtensions
	{
		public static Bitmap StimPattern(Color color)
		{
			var bitmap = new Bitmap(512, 512);

			using (var graphics = Graphics.FromImage(bitmap))
			{
				using (var bgBrush = new SolidBrush(color))
				{
					using (var fgBrush = new SolidBrush(Color.FromArgb(180, 150, 150, 150)))
					{
						graphics.SmoothingMode = SmoothingMode.AntiAlias;
						// The fill overshoots each edge by one pixel so no edge pixel stays
						// uncovered.
						graphics.FillRectangle(bgBrush, -1, -1, 514, 514);
						// Each band slides 512 pixels right from top to bottom, and the start
						// pairs -456/56 and -206/306 differ by 512, so the bands continue across
						// tile edges when the image is repeated.
						DrawStroke(graphics, fgBrush, 56);
						DrawStroke(graphics, fgBrush, 306);
						DrawStroke(graphics, fgBrush, -206);
						DrawStroke(graphics, fgBrush, -456);
					}
				}
			}
			return bitmap;
		}

		public static Texture StimPattern(Device device, Color color)
		{
			var stream = new MemoryStream();
			byte[] data;

			using (var bitmap = StimPattern(color))
			{
				bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
			}
			data = stream.GetBuffer();
			
			//Try to avoid "Out of video memory" error when texture is used in another fragment.
			Thread.Sleep(10);

			return Texture.FromMemory(device, data);
		}

		private static void DrawStroke(Graphics g, Brush fg, int x)
		{
			int strokeWidth = 150;
			g.FillPolygon(fg, new Point[] {
				new Point(x - 1, -1),
				new Point(x + strokeWidth - 1, -1),
				new Point(x + 512 + 1 + strokeWidth, 513),
				new Point(x + 512 + 1, 513),
			});
		}
	}
}
