/*
 * Creates Direct3D 9 devices for the graph controls and checks whether Direct3D 9 can be used at
 * all. Both methods try the extended Direct3DEx object first and fall back to plain Direct3D if
 * that throws. CreateDevice fills in the caller's window and Direct3D object through ref
 * parameters when they are null, so a caller that keeps them reuses the same objects on later
 * calls. Init only probes the hardware capabilities and sets IsAvailable; it keeps no objects.
 */
using System;
using System.Windows.Interop;
using SlimDX.Direct3D9;

namespace ObnoTec.Controls
{
    using DeviceType = SlimDX.Direct3D9.DeviceType;

    public static class SlimDxDevice
    {
        /// <summary>
        /// Set only by Init, so it reads false until Init has run and one of the two Direct3D
        /// objects could query hardware caps.
        /// </summary>
        public static bool IsAvailable { get; private set; }

        public static SlimDX.Direct3D9.Device CreateDevice(ref HwndSource hwnd, ref Direct3D direct3D, out PresentParameters pp, int width, int height)
        {
            System.Diagnostics.Debug.WriteLine("Create Device {0} {1}", width, height);
            // A zero-sized window serves only as the device window; the tick count makes each
            // created window's name distinct.
            if (hwnd == null)
                hwnd = new HwndSource(0, 0, 0, 0, 0, "device_" + DateTime.Now.Ticks, IntPtr.Zero);
            Capabilities ci;
            if (direct3D == null)
            {
                // If creating the Ex object or querying its hardware caps throws, plain Direct3D
                // is used instead; an exception from that fallback reaches the caller.
                try
                {
                    direct3D = new Direct3DEx();
                    ci = direct3D.GetDeviceCaps(0, DeviceType.Hardware);
                } catch
                {
                    direct3D = new Direct3D();
                    ci = direct3D.GetDeviceCaps(0, DeviceType.Hardware);
                }
            }
            else
            {
                ci = direct3D.GetDeviceCaps(0, DeviceType.Hardware);
            }

            DeviceType dt = DeviceType.Hardware;

            // FpuPreserve stops Direct3D from lowering FPU precision, so double arithmetic
            // elsewhere in the process keeps full precision; vertex processing follows the
            // adapter's hardware transform-and-lighting cap.
            CreateFlags flags = CreateFlags.FpuPreserve;
            if ((ci.DeviceCaps & DeviceCaps.HWTransformAndLight) == 0) flags |= CreateFlags.SoftwareVertexProcessing;
            else flags |= CreateFlags.HardwareVertexProcessing;

            pp = new PresentParameters();
            pp.SwapEffect = SwapEffect.Discard;
            pp.DeviceWindowHandle = hwnd.Handle;
            pp.Windowed = true;
            // The back buffer is at least 16 pixels per side, so a control measuring 0 x 0 still
            // gets a valid device: width 0 gives 16, width 300 stays 300.
            pp.BackBufferWidth = Math.Max(16, width);
            pp.BackBufferHeight = Math.Max(16, height);
            pp.BackBufferFormat = Format.X8R8G8B8;

            // Multisampling is tried only on the Ex path, four samples first and then two; if
            // neither is supported the default in pp is left as it is.
            if (direct3D is Direct3DEx)
            {
                foreach (MultisampleType mt in new MultisampleType[] { MultisampleType.FourSamples, MultisampleType.TwoSamples })
                {
                    if (direct3D.CheckDeviceMultisampleType(0, dt, Format.X8R8G8B8, true, mt))
                    {
                        pp.Multisample = mt;
                        break;
                    }
                }
                return new DeviceEx((Direct3DEx)direct3D, 0, dt, hwnd.Handle, flags, pp);
            }
            else
            {
                return new SlimDX.Direct3D9.Device(direct3D, 0, dt, hwnd.Handle, flags, pp);
            }
        }

        /// <summary>
        /// Each probe object is disposed at once; any exception from both attempts leaves
        /// IsAvailable false.
        /// </summary>
        public static void Init()
        {
            try
            {
                Capabilities caps;
                try
                {
                    using (var d3d = new Direct3DEx())
                    {
                        caps = d3d.GetDeviceCaps(0, DeviceType.Hardware);
                        IsAvailable = true;
                    }
                }
                catch
                {
                    using (var d3d = new Direct3D())
                    {
                        caps = d3d.GetDeviceCaps(0, DeviceType.Hardware);
                        IsAvailable = true;
                    }
                }
            }
            catch
            {
                IsAvailable = false;
            }
        }
    }
}
