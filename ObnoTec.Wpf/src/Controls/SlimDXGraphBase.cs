/*
 * Hosts Direct3D 9 drawing in a WPF control: the device (made by SlimDxDevice.CreateDevice) draws
 * into its back buffer, which a D3DImage shows. Once per WPF frame, when NeedsRerender says so, the
 * scene is cleared and MainLoop handlers draw it. DeviceReset is raised when a device is made or its
 * size changes, so that buffers attach to it; DeviceDestroyed before the device goes away.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using SlimDX.Direct3D9;

namespace ObnoTec.Controls
{
    /// <summary>
    /// The Direct3D device, or null before Initialize and after Release; derived graphs draw with
    /// it from MainLoop handlers.
    /// </summary>
    public class SlimDXGraphBase : GraphBaseControl
    {
        protected SlimDX.Direct3D9.Device device;
        private Direct3D direct3D;
        private HwndSource hwnd;
        private PresentParameters presentParameters;
        private readonly D3DImage d3dImage = new D3DImage();
        /// <summary>
        /// Set by Initialize and by every size change, and cleared once a frame is drawn; it is the
        /// base reason NeedsRerender returns true.
        /// </summary>
        private bool sizeChanged;
        /// <summary>
        /// Whether OnRendering is attached to CompositionTarget.Rendering, so Initialize never
        /// attaches it twice and Release detaches it only when attached.
        /// </summary>
        private bool isRendering;

        public event EventHandler MainLoop;
        public event EventHandler DeviceDestroyed;
        public event EventHandler DeviceReset;

        public SlimDXGraphBase()
        {
            // Without Direct3D the constructor throws before any child is set, so the control
            // cannot be created at all.
            SlimDxDevice.Init();
            if (!SlimDxDevice.IsAvailable)
                throw new Exception("Direct3D not available");
            // Fill stretches the back buffer over the whole control, so a buffer clamped to 16
            // pixels still covers a smaller control.
            Child = new Image { Source = d3dImage, Stretch = Stretch.Fill };
        }

        /// <summary>
        /// Whether the next frame must be drawn; derived graphs add their own reasons.
        /// </summary>
        protected virtual bool NeedsRerender()
        {
            return sizeChanged;
        }

        /// <summary>
        /// A device is made only when none exists, so a second call just starts rendering and
        /// forces a redraw; on any failure everything is released and false is returned.
        /// </summary>
        public bool Initialize(bool startRendering)
        {
            try
            {
                if (device == null)
                {
                    device = SlimDxDevice.CreateDevice(ref hwnd, ref direct3D, out presentParameters, (int)ActualWidth, (int)ActualHeight);
                    DeviceReset?.Invoke(this, EventArgs.Empty);
                }
                if (startRendering && !isRendering)
                {
                    CompositionTarget.Rendering += OnRendering;
                    isRendering = true;
                }
                // Forces the first frame to draw even when NeedsRerender has no other reason.
                sizeChanged = true;
                return true;
            }
            catch (Exception)
            {
                Release();
                return false;
            }
        }

        /// <summary>
        /// Rendering is detached first so no frame uses a disposed device. DeviceDestroyed is
        /// raised while the device still exists, and the D3DImage lets go of the back buffer before
        /// the device is disposed. Each step checks its flag or null, so repeated calls do nothing
        /// more.
        /// </summary>
        public void Release()
        {
            if (isRendering)
            {
                CompositionTarget.Rendering -= OnRendering;
                isRendering = false;
            }
            if (device != null)
            {
                DeviceDestroyed?.Invoke(this, EventArgs.Empty);
                d3dImage.Lock();
                d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
                d3dImage.Unlock();
                device.Dispose();
                device = null;
            }
            direct3D?.Dispose();
            direct3D = null;
            hwnd?.Dispose();
            hwnd = null;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (device != null && presentParameters != null)
            {
                // Each side is at least 16 pixels: a control of 0 by 300 gets a 16 by 300 back
                // buffer.
                presentParameters.BackBufferWidth = Math.Max(16, (int)ActualWidth);
                presentParameters.BackBufferHeight = Math.Max(16, (int)ActualHeight);
                // Listeners free their device buffers before the reset and rebuild them at the new
                // size on DeviceReset.
                DeviceDestroyed?.Invoke(this, EventArgs.Empty);
                device.Reset(presentParameters);
                DeviceReset?.Invoke(this, EventArgs.Empty);
            }
            // Set even without a device, so the first frame after Initialize draws at the current
            // size.
            sizeChanged = true;
        }

        private void OnRendering(object sender, EventArgs e)
        {
            if (device == null || !d3dImage.IsFrontBufferAvailable || !NeedsRerender()) return;
            // Cleared before drawing, so later frames are skipped until a size change or a derived
            // NeedsRerender asks again.
            sizeChanged = false;

            // The flags select only the colour target; the z and stencil arguments are passed but
            // not used for clearing.
            device.Clear(ClearFlags.Target, unchecked((int)0xFFFFFFFF), 1f, 0);
            device.BeginScene();
            MainLoop?.Invoke(this, EventArgs.Empty);
            device.EndScene();

            // The surface is handed to the D3DImage again every frame inside Lock and Unlock, and
            // the whole image is marked dirty so WPF shows the new pixels.
            using (var surface = device.GetBackBuffer(0, 0))
            {
                d3dImage.Lock();
                d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface.ComPointer);
                d3dImage.AddDirtyRect(new Int32Rect(0, 0, d3dImage.PixelWidth, d3dImage.PixelHeight));
                d3dImage.Unlock();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Release();
            base.Dispose(disposing);
        }
    }
}
