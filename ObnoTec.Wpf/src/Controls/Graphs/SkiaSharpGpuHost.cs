using System;
using System.Windows;
using SkiaSharp.Views.Desktop;

namespace ObnoTec.Controls.Graphs
{
    /// <summary>
    /// Host for GPU-backed Skia drawing. A GPU surface needs a GPU renderer that neither this
    /// project nor a served package holds, so this host offers none: it never raises SurfaceReady,
    /// and SkiaSharpGraphBase keeps drawing through its CPU element.
    /// </summary>
    public class SkiaSharpGpuHost : FrameworkElement, IDisposable
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
        public event EventHandler SurfaceReady;
        public event EventHandler SurfaceLost;
        public event Action<double, double> MyMouseDown;
        public event Action<double, double> MyMouseUp;
        public event Action<double, double> MyMouseMove;
        public event Action MyMouseLeave;

        /// <summary>
        /// With no surface there is nothing to render.
        /// </summary>
        public void RequestRender()
        {
        }

        /// <summary>
        /// Holds no surface, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
