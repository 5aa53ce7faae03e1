/*
 * Converts WPF colors to packed ARGB integers or to System.Drawing colors, and derives darker or
 * re-alpha'd variants.
 */
using System.Windows.Media;

namespace ObnoTec
{
	public static class ColorExtensions
	{
		public static int ToArgb(this Color color)
		{
			// Packs one byte per channel, so opaque red (255,255,0,0) gives 0xFFFF0000, which is
			// negative as an int.
			return color.A << 24 | color.R << 16 | color.G << 8 | color.B;
		}

		public static System.Drawing.Color ToColor(this Color color)
		{
			return System.Drawing.Color.FromArgb(color.ToArgb());
		}

		public static Color Darken(this Color color, float factor = 0.5f)
		{
			return Color.FromScRgb(
				color.ScA,
				color.ScR * factor,
				color.ScG * factor,
				color.ScB * factor);
		}

		public static Color WithAlpha(this Color color, byte alpha)
		{
			return Color.FromArgb(alpha, color.R, color.G, color.B);
		}
	}
}
