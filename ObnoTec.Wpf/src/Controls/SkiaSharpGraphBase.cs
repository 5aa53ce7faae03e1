using ObnoTec.Controls.Graphs;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace ObnoTec.Controls
{
    /// <summary>
    /// This provides a "Visual" for hosting the SkiaSharp rendering.
    /// </summary>
    public class SkiaSharpGraphBase : GraphBaseControl
    {
        protected SKElement skElement;
        private Graphs.SkiaSharpGpuHost gpuHost;
        private Grid hostContainer;
        private FrameworkElement renderHost;
        private bool useGpuRendering;
        private bool gpuReady;
        private bool pendingInitialRender;
        private string gpuFailureMessage;

        /// <summary>
        /// Gets or sets the skia size.
        /// </summary>
        /// <value>
        /// The skia size.
        /// </value>
        protected SKSize renderSize;

        /// <summary>
        /// The event raised when the drawing content needs to be redrawn
        /// </summary>
        public event EventHandler<SKPaintSurfaceEventArgs> Render;

        /// <summary>
        /// The event that is fired when the element is created
        /// </summary>
        public event EventHandler ElementCreated;

        /// <summary>
        /// The event that is fired when the element is destroyed
        /// </summary>
        public event EventHandler ElementDestroyed;

        /// <summary>
        /// Raises the Render event.
        /// </summary>
        /// <param name="e">Event data for SKPaintSurfaceEventArgs</param>
        protected virtual void OnRender(SKPaintSurfaceEventArgs e)
        {
            Render?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the ElementCreated event.
        /// </summary>
        /// <param name="e">Event data for EventArgs</param>
        protected virtual void OnElementCreated(EventArgs e)
        {
            ElementCreated?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the ElementDestroyed event.
        /// </summary>
        /// <param name="e">Event data for EventArgs</param>
        protected virtual void OnElementDestroyed(EventArgs e)
        {
            ElementDestroyed?.Invoke(this, e);
        }

        protected bool isInitialized = false;
        private bool renderRequested = false;
        private bool isDirty = false;
        private bool isRenderLoopActive = false;
        private TimeSpan lastRenderTime = TimeSpan.Zero;
        private double targetFrameIntervalMs = 0; // 0 = vsync (no throttle)

        public SkiaSharpGraphBase()
        {
            // Validate SkiaSharp is available before initialization
            if (!IsSkiaSharpAvailable())
                throw new Exception("SkiaSharp not available");

            hostContainer = new Grid();
            Child = hostContainer;

            CreateCpuHost();
            TryCreateGpuHost();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!isRenderLoopActive)
            {
                CompositionTarget.Rendering += OnCompositionTargetRendering;
                isRenderLoopActive = true;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (isRenderLoopActive)
            {
                CompositionTarget.Rendering -= OnCompositionTargetRendering;
                isRenderLoopActive = false;
            }
        }

        public bool IsGpuRendering => useGpuRendering && gpuReady;
        public string GpuFailureMessage => gpuFailureMessage;

        /// <summary>
        /// Attempts to create the GPU host.
        /// On any exception the CPU fallback remains active.
        /// </summary>
        private void TryCreateGpuHost()
        {
            try
            {
                gpuHost = new Graphs.SkiaSharpGpuHost();
                gpuHost.Visibility = Visibility.Visible;
                gpuHost.Opacity = 1;
                gpuHost.IsHitTestVisible = false;

                gpuHost.PaintSurface += OnPaintSurface;
                gpuHost.SurfaceReady += GpuHost_SurfaceReady;
                gpuHost.SurfaceLost += GpuHost_SurfaceLost;

                gpuHost.MyMouseDown += (x, y) => InvokeMouseDown(new Point(x, y));
                gpuHost.MyMouseUp += (x, y) => InvokeMouseUp(new Point(x, y));
                gpuHost.MyMouseMove += (x, y) => InvokeMouseMove(new Point(x, y));
                gpuHost.MyMouseLeave += () => InvokeMouseLeave();

                hostContainer.Children.Add(gpuHost);
                // CPU element stays on top until the GPU surface is ready.
                Panel.SetZIndex(gpuHost, 0);
                if (skElement != null)
                    Panel.SetZIndex(skElement, 1);
                gpuFailureMessage = null;
            }
            catch (Exception ex)
            {
                gpuHost?.Dispose();
                gpuHost = null;
                useGpuRendering = false;
                gpuFailureMessage = ex.Message;
                Debug.WriteLine($"[SkiaSharpGraphBase] GPU host creation failed: {ex}");
            }
        }

        private void CreateCpuHost()
        {
            skElement = new SKElement
            {
                SnapsToDevicePixels = true,
                Visibility = Visibility.Hidden
            };
            skElement.PaintSurface += OnPaintSurface;
            hostContainer.Children.Add(skElement);
            Panel.SetZIndex(skElement, 1);
            renderHost = skElement;
            useGpuRendering = false;
            gpuReady = false;
        }

        private void GpuHost_SurfaceReady(object sender, EventArgs e)
        {
            // GPU surface is live - switch to GPU rendering
            gpuReady = true;
            useGpuRendering = true;
            renderHost = gpuHost;

            // Hide the CPU element behind the GPU host.
            if (skElement != null)
            {
                skElement.Visibility = Visibility.Hidden;
                Panel.SetZIndex(skElement, 0); // behind GPU host
            }

            // GPU host is on top (Z=1) - gets all click events.
            gpuHost.IsHitTestVisible = true;
            Panel.SetZIndex(gpuHost, 1);
            gpuHost.Visibility = Visibility.Visible;

            if (isInitialized)
            {
                OnElementCreated(EventArgs.Empty);
                InvalidateVisual(); // the GPU host shows nothing until it has drawn

                if (pendingInitialRender)
                {
                    pendingInitialRender = false;
                    InvalidateVisual();
                }
            }
        }

        private void GpuHost_SurfaceLost(object sender, EventArgs e)
        {
            // GPU surface lost - fall back to CPU
            gpuReady = false;
            useGpuRendering = false;
            renderHost = skElement;

            if (gpuHost != null)
            {
                gpuHost.IsHitTestVisible = false;
                gpuHost.Visibility = Visibility.Hidden;
                Panel.SetZIndex(gpuHost, 0);
            }

            if (skElement != null)
            {
                skElement.Visibility = Visibility.Visible;
                Panel.SetZIndex(skElement, 1);
            }

            OnElementDestroyed(EventArgs.Empty);

            // A GPU render still pending will never paint: let the CPU element draw
            renderRequested = false;
            InvalidateVisual();
        }

        public sealed override UIElement Child
        {
            get
            {
                return base.Child;
            }
            set
            {
                if (base.Child != null)
                    throw new ApplicationException("Setting the Child property is not allowed.");
                base.Child = value;
            }
        }

        public bool Initialize(bool startRendering)
        {
            try
            {
                int w = (int)ActualWidth;
                int h = (int)ActualHeight;
                renderSize = new SKSize(w > 0 ? w : 1, h > 0 ? h : 1);

                if (renderHost != null)
                {
                    renderHost.Visibility = Visibility.Visible;
                }

                isInitialized = true;

                if (useGpuRendering)
                {
                    if (gpuReady)
                    {
                        OnElementCreated(EventArgs.Empty);
                    }
                    else
                    {
                        pendingInitialRender = startRendering;
                    }
                }
                else
                {
                    OnElementCreated(EventArgs.Empty);
                    if (startRendering)
                    {
                        InvalidateVisual();
                    }
                }

                // Mark dirty so the render loop picks this up even on the first frame
                if (startRendering && (!useGpuRendering || gpuReady))
                {
                    InvalidateVisual();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Marks the control dirty. The render loop will redraw on the next
        /// Rendering tick (hardware-synced, ~one call per monitor refresh).
        /// </summary>
        public new void InvalidateVisual()
        {
            if (!isInitialized) return;
            isDirty = true;
        }

        /// <summary>
        /// Forces an immediate render request, bypassing the dirty check.
        /// </summary>
        private void ForceRender()
        {
            if (!isInitialized) return;

            if (!renderRequested)
            {
                renderRequested = true;
                if (useGpuRendering)
                {
                    gpuHost?.RequestRender();
                }
                else
                {
                    skElement?.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Hardware-synced render loop. Fires once per monitor frame.
        /// Picks up the dirty flag and issues a throttled repaint.
        /// </summary>
        private void OnCompositionTargetRendering(object sender, EventArgs e)
        {
            // Mirror GraphBaseControl.changed into isDirty before the guard so
            // the gate below sees the correct state for this frame.
            if (changed) isDirty = true;

            if (!isInitialized || !isDirty) return;

            // Throttle to targetFrameIntervalMs if configured
            if (targetFrameIntervalMs > 0 &&
                e is RenderingEventArgs rea)
            {
                if ((rea.RenderingTime - lastRenderTime).TotalMilliseconds < targetFrameIntervalMs)
                    return;
                lastRenderTime = rea.RenderingTime;
            }

            isDirty = false;

            if (!renderRequested)
            {
                renderRequested = true;
                if (useGpuRendering)
                {
                    gpuHost?.RequestRender();
                }
                else
                {
                    skElement?.InvalidateVisual();
                }
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            if (isInitialized)
            {
                float w = (float)ActualWidth;
                float h = (float)ActualHeight;
                if (w > 0 && h > 0)
                {
                    renderSize = new SKSize(w, h);
                    InvalidateVisual();
                }
            }
        }

        protected override void OnPropertyChanged(string name)
        {
            base.OnPropertyChanged(name);
            changed = true;
            InvalidateVisual();
        }

        protected override void OnCollectionChanged()
        {
            base.OnCollectionChanged();
            changed = true;
            InvalidateVisual();
        }

        protected override void OnIsAddingMarkerChanged()
        {
            base.OnIsAddingMarkerChanged();
            if (IsAddingMarker)
            {
                markerStart = -1.0;
                markerEnd = -1.0;
            }
            else
            {
                markerStart = -1.0;
                markerEnd = -1.0;
                changed = true;
                InvalidateVisual();
            }
        }

        // This method is called by the SKElement when the element is invalidated and needs to be redrawn
        private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            renderRequested = false;

            if (!isInitialized) return;

            SKCanvas canvas = e.Surface.Canvas;
            SKImageInfo info = e.Info;
            canvas.Clear(SKColors.White);

            OnRender(e);

            RaiseEvent(new RoutedEventArgs(RenderBufferEvent));
        }

        private bool IsSkiaSharpAvailable()
        {
            try
            {
                // Check if SkiaSharp native libraries are loaded by trying to create a minimal surface
                using (var surface = SKSurface.Create(new SKImageInfo(1, 1)))
                {
                    return surface != null;
                }
            }
            catch
            {
                return false; // SkiaSharp not available or failed to load
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (isRenderLoopActive)
                {
                    CompositionTarget.Rendering -= OnCompositionTargetRendering;
                    isRenderLoopActive = false;
                }
                Loaded -= OnLoaded;
                Unloaded -= OnUnloaded;

                if (gpuHost != null)
                {
                    gpuHost.PaintSurface -= OnPaintSurface;
                    gpuHost.SurfaceReady -= GpuHost_SurfaceReady;
                    gpuHost.SurfaceLost -= GpuHost_SurfaceLost;
                    gpuHost.Dispose();
                    gpuHost = null;
                    useGpuRendering = false;
                }

                if (skElement != null)
                {
                    skElement.PaintSurface -= OnPaintSurface;

                    // Fired here alone: the GPU host's SurfaceLost was unhooked before its dispose
                    OnElementDestroyed(EventArgs.Empty);

                    skElement = null;
                }

                renderHost = null;
                isInitialized = false;
            }

            base.Dispose(disposing);
        }
    }
}
