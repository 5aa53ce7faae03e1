using System;
using System.Collections.Generic;
using SkiaSharp;

namespace ObnoTec.Controls.Graphs
{
    /// <summary>
    /// Coloured triangles in pixel coordinates, drawn in one call as SKVertices. Open starts the
    /// geometry anew; closing it builds the vertices (Draw also builds them when the buffer was
    /// filled without Open). Without a shader the triangles show their vertex colours; a paint's
    /// shader (the stim hatch, made in the band's colour) is combined with them by the blend mode,
    /// and the default, Src, shows the shader's pattern as it is.
    /// </summary>
    public sealed class SkiaPathBuffer : IDisposable
    {
        private readonly List<SKPoint> positions = new List<SKPoint>();
        private readonly List<SKColor> colors = new List<SKColor>();
        private SKVertices vertices;
        private bool dirty;

        public bool IsEmpty => positions.Count == 0;

        public int TriangleCount => positions.Count / 3;

        public IDisposable Open()
        {
            Reset();
            return new Disposer(Build);
        }

        /// <summary>
        /// Forgets the triangles; the vertices last built stay until the next build.
        /// </summary>
        public void Reset()
        {
            positions.Clear();
            colors.Clear();
            dirty = true;
        }

        /// <summary>
        /// Forgets the triangles and the vertices built from them.
        /// </summary>
        public void Clear()
        {
            Reset();
            vertices?.Dispose();
            vertices = null;
            dirty = false;
        }

        public void AddTriangle(SKPoint a, SKPoint b, SKPoint c, SKColor color)
        {
            positions.Add(a);
            positions.Add(b);
            positions.Add(c);
            colors.Add(color);
            colors.Add(color);
            colors.Add(color);
            dirty = true;
        }

        /// <summary>
        /// A square dot of the given size centred on the point.
        /// </summary>
        public void AddPoint(SKPoint point, SKColor color, float size)
        {
            AddRectangle(point.X - size / 2, point.Y - size / 2, size, size, color);
        }

        public void AddRectangle(float x, float y, float width, float height, SKColor color)
        {
            AddRectangle(new SKPoint(x, y), new SKPoint(x + width, y), new SKPoint(x + width, y + height), new SKPoint(x, y + height), color);
        }

        /// <summary>
        /// A quadrilateral through the four corners in order.
        /// </summary>
        public void AddRectangle(SKPoint a, SKPoint b, SKPoint c, SKPoint d, SKColor color)
        {
            AddTriangle(a, b, c, color);
            AddTriangle(a, c, d, color);
        }

        public void Draw(SKCanvas canvas, SKPaint paint)
        {
            Draw(canvas, paint, SKBlendMode.Src);
        }

        public void Draw(SKCanvas canvas, SKPaint paint, SKBlendMode mode)
        {
            Build();
            if (vertices != null)
                canvas.DrawVertices(vertices, mode, paint);
        }

        private void Build()
        {
            if (!dirty) return;
            dirty = false;
            vertices?.Dispose();
            vertices = positions.Count == 0 ? null
                : SKVertices.CreateCopy(SKVertexMode.Triangles, positions.ToArray(), null, colors.ToArray());
        }

        public void Dispose()
        {
            Clear();
        }
    }

    public static class SkiaPathExtensions
    {
        public static SKColor ToSKColor(int argb)
        {
            return new SKColor((uint)argb);
        }

        public static SKColor ToSKColor(this System.Windows.Media.Color color)
        {
            return new SKColor(color.R, color.G, color.B, color.A);
        }
    }
}
