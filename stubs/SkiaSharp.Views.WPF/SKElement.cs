// Stand-in for SkiaSharp.Views.WPF (SKElement) and SkiaSharp.Views.Desktop (SKPaintSurfaceEventArgs),
// which are not served: the element lets its PaintSurface handlers draw with SkiaSharp into the
// pixels of a WriteableBitmap and shows that bitmap.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.Desktop
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }
}

namespace SkiaSharp.Views.WPF
{
    public class SKElement : FrameworkElement
    {
        private WriteableBitmap bitmap;

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>
        /// The bitmap uses the element's size at 96 DPI, while the real SKElement scales its pixel
        /// size by the display DPI unless IgnorePixelScaling is set.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            int width = (int)ActualWidth, height = (int)ActualHeight;
            if (width <= 0 || height <= 0 || Visibility != Visibility.Visible)
                return;

            if (bitmap == null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
                bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);

            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            bitmap.Lock();
            using (var surface = SKSurface.Create(info, bitmap.BackBuffer, bitmap.BackBufferStride))
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
            bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            bitmap.Unlock();

            drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
        }
    }
}
