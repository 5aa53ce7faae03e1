// Stand-in for SlimDX's Direct3D 9 renderer, which is not served and needs Direct3D: the called
// types and members only. It reports, as a machine without Direct3D does, that none is available:
// GetDeviceCaps throws, so SlimDxDevice.Init leaves IsAvailable false and the graph falls back to
// GDI. The other types only let the callers build; the maths types compute for real.
using System;

namespace SlimDX
{
    public abstract class ComObject : IDisposable
    {
        public bool Disposed { get; private set; }

        /// <summary>
        /// Always IntPtr.Zero here, whereas SlimDX gives the native COM interface pointer.
        /// </summary>
        public IntPtr ComPointer => IntPtr.Zero;

        /// <summary>
        /// Only sets Disposed; unlike SlimDX, no native object is released.
        /// </summary>
        public void Dispose()
        {
            Disposed = true;
        }
    }

    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public void Normalize()
        {
            float length = (float)Math.Sqrt(X * X + Y * Y);
            if (length > 0)
            {
                X /= length;
                Y /= length;
            }
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.X * s, a.Y * s);
    }

    /// <summary>
    /// A row-major 4x4 matrix, as Direct3D uses it: a point times the matrix.
    /// </summary>
    public struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        public static Matrix Identity => new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

        public static Matrix Scaling(float x, float y, float z)
        {
            var m = Identity;
            m.M11 = x;
            m.M22 = y;
            m.M33 = z;
            return m;
        }

        public static Matrix Translation(float x, float y, float z)
        {
            var m = Identity;
            m.M41 = x;
            m.M42 = y;
            m.M43 = z;
            return m;
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            float[] x = a.ToArray(), y = b.ToArray(), r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix
            {
                M11 = r[0], M12 = r[1], M13 = r[2], M14 = r[3], M21 = r[4], M22 = r[5], M23 = r[6], M24 = r[7],
                M31 = r[8], M32 = r[9], M33 = r[10], M34 = r[11], M41 = r[12], M42 = r[13], M43 = r[14], M44 = r[15],
            };
        }

        private float[] ToArray() => new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
    }
}

namespace SlimDX.Direct3D9
{
    public enum DeviceType { Hardware = 1, Reference = 2 }
    [Flags] public enum CreateFlags { None = 0, FpuPreserve = 0x2, SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40 }
    [Flags] public enum DeviceCaps { None = 0, HWTransformAndLight = 0x10000 }
    public enum SwapEffect { Discard = 1 }
    public enum Format { Unknown = 0, A8R8G8B8 = 21, X8R8G8B8 = 22 }
    public enum MultisampleType { None = 0, TwoSamples = 2, FourSamples = 4 }
    public enum TransformState { World = 256 }
    public enum RenderState { CullMode = 22, AlphaBlendEnable = 27, SourceBlend = 19, DestinationBlend = 20, Lighting = 137 }
    public enum Cull { None = 1 }
    public enum Blend { SourceAlpha = 5, InverseSourceAlpha = 6 }
    public enum SamplerState { AddressU = 1, AddressV = 2, MagFilter = 5, MinFilter = 6 }
    public enum TextureFilter { Linear = 2 }
    public enum TextureAddress { Wrap = 1 }
    [Flags] public enum VertexFormat { None = 0, Position = 0x2, Diffuse = 0x40, Texture1 = 0x100 }
    public enum PrimitiveType { TriangleList = 4 }
    [Flags] public enum ClearFlags { Target = 1 }

    public class Capabilities
    {
        public DeviceCaps DeviceCaps { get; set; }
    }

    public class PresentParameters
    {
        public SwapEffect SwapEffect { get; set; }
        public IntPtr DeviceWindowHandle { get; set; }
        public bool Windowed { get; set; }
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public Format BackBufferFormat { get; set; }
        public MultisampleType Multisample { get; set; }
    }

    public class Direct3D : ComObject
    {
        /// <summary>
        /// Always throws here, whereas SlimDX returns the adapter's capabilities on a machine with
        /// Direct3D.
        /// </summary>
        public Capabilities GetDeviceCaps(int adapter, DeviceType type) => throw new NotSupportedException("Direct3D is not available.");

        /// <summary>
        /// Always false here, whatever the adapter supports.
        /// </summary>
        public bool CheckDeviceMultisampleType(int adapter, DeviceType type, Format format, bool windowed, MultisampleType multisample) => false;
    }

    public class Direct3DEx : Direct3D
    {
    }

    public class Surface : ComObject
    {
    }

    public class Device : ComObject
    {
        public Device(Direct3D direct3D, int adapter, DeviceType type, IntPtr window, CreateFlags flags, params PresentParameters[] presentParameters)
        {
        }

        public VertexFormat VertexFormat { get; set; }

        /// <summary>
        /// These device calls do nothing here, whereas SlimDX passes each to Direct3D;
        /// GetBackBuffer returns a new empty surface on every call.
        /// </summary>
        public void Reset(params PresentParameters[] presentParameters) { }
        public void Clear(ClearFlags flags, int color, float z, int stencil) { }
        public void BeginScene() { }
        public void EndScene() { }
        public Surface GetBackBuffer(int swapChain, int backBuffer) => new Surface();
        public void SetTransform(TransformState state, Matrix matrix) { }
        public void SetRenderState<T>(RenderState state, T value) { }
        public void SetSamplerState<T>(int sampler, SamplerState state, T value) { }
        public void SetTexture(int stage, Texture texture) { }
        public void DrawUserPrimitives<T>(PrimitiveType type, int count, T[] data) where T : struct { }
    }

    public class DeviceEx : Device
    {
        public DeviceEx(Direct3DEx direct3D, int adapter, DeviceType type, IntPtr window, CreateFlags flags, params PresentParameters[] presentParameters)
            : base(direct3D, adapter, type, window, flags, presentParameters)
        {
        }
    }

    public class Texture : ComObject
    {
        /// <summary>
        /// Ignores the device and data and returns an empty texture, unlike SlimDX, which loads the
        /// image bytes.
        /// </summary>
        public static Texture FromMemory(Device device, byte[] data) => new Texture();
    }
}
