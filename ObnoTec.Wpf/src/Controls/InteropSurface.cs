using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.MemoryMappedFiles;
using System.Windows.Interop;
using System.Windows.Media;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace ObnoTec.Controls
{
    /// <summary>
    /// One shared memory section seen three ways: as a GDI+ Bitmap to draw into, as raw 32-bit
    /// pixels, and as the InteropBitmap that WPF shows once it is invalidated.
    /// </summary>
    unsafe class InteropSurface : IDisposable
    {
        private readonly MemoryMappedFile section;
        private readonly MemoryMappedViewAccessor view;

        public Bitmap Bitmap { get; }
        public uint* Pointer { get; }
        public InteropBitmap Source { get; }

        public InteropSurface(int width, int height)
        {
            int stride = width * 4;
            section = MemoryMappedFile.CreateNew(null, (long)stride * height);
            view = section.CreateViewAccessor();
            byte* pixels = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref pixels);
            Pointer = (uint*)pixels;
            Bitmap = new Bitmap(width, height, stride, PixelFormat.Format32bppPArgb, (IntPtr)pixels);
            Source = (InteropBitmap)Imaging.CreateBitmapSourceFromMemorySection(
                section.SafeMemoryMappedFileHandle.DangerousGetHandle(), width, height, PixelFormats.Pbgra32, stride, 0);
        }

        public void Dispose()
        {
            Bitmap.Dispose();
            view.SafeMemoryMappedViewHandle.ReleasePointer();
            view.Dispose();
            section.Dispose();
        }
    }
}
