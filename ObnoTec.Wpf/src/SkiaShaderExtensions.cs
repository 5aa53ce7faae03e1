using System.Collections.Generic;
using SkiaSharp;

namespace ObnoTec
{
	public static class SkiaShaderExtensions
	{
		private static Dictionary<SKColor, SKShader> shaderCache = new Dictionary<SKColor, SKShader>();
		private static Dictionary<SKColor, SKBitmap> bitmapCache = new Dictionary<SKColor, SKBitmap>();

		/// <summary>
		/// Creates a tiled hatch-pattern shader. Bitmap is generated once per color and cached.
		/// </summary>
		public static SKShader StimPatternShader(SKColor color)
		{
			if (shaderCache.TryGetValue(color, out var shader))
				return shader;

			var bitmap = StimPatternBitmap(color);
			var skShader = SKShader.CreateBitmap(bitmap, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat);
			shaderCache[color] = skShader;
			return skShader;
		}

		/// <summary>
		/// Generates a 512x512 bitmap with hatch lines. Useful for tiling at any size.
		/// </summary>
		public static SKBitmap StimPatternBitmap(SKColor color)
		{
			if (bitmapCache.TryGetValue(color, out var cached))
				return cached;

			var bitmap = new SKBitmap(512, 512, false);

			using (var canvas = new SKCanvas(bitmap))
			{
				using var fill = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };
				using var stroke = new SKPaint { Color = new SKColor(150, 150, 150, 180), Style = SKPaintStyle.Fill, IsAntialias = true };
				canvas.Clear(color);
				DrawStroke(canvas, stroke, 56);
				DrawStroke(canvas, stroke, 306);
				DrawStroke(canvas, stroke, -206);
				DrawStroke(canvas, stroke, -456);
			}

			// Only cache a reasonable number of variants
			if (bitmapCache.Count > 10)
			{
				// Evicted bitmaps may still be in their callers' hands: the finalizer frees them
				bitmapCache.Clear();
			}

			bitmapCache[color] = bitmap;
			return bitmap;
		}

		private static void DrawStroke(SKCanvas canvas, SKPaint paint, int x)
		{
			int strokeWidth = 150;
			using var path = new SKPath();
			path.MoveTo(x - 1, -1);
			path.LineTo(x + strokeWidth - 1, -1);
			path.LineTo(x + 512 + 1 + strokeWidth, 513);
			path.LineTo(x + 512 + 1, 513);
			path.Close();
			canvas.DrawPath(path, paint);
		}

		/// <summary>
		/// Cleans up shader cache.
		/// </summary>
		public static void ClearShaderCache()
		{
			foreach (var shader in shaderCache.Values) shader?.Dispose();
			shaderCache.Clear();
		}

		public static void ClearBitmapCache()
		{
			foreach (var bitmap in bitmapCache.Values) bitmap?.Dispose();
			bitmapCache.Clear();
		}

		public static void ClearAllCaches()
		{
			ClearShaderCache();
			ClearBitmapCache();
		}
	}
}
