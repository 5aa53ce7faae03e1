using System;
using System.Collections.Generic;
using SlimDX;
using SlimDX.Direct3D9;

namespace ObnoTec.Controls.Graphs
{
    /// <summary>
    /// A vertex in pixel coordinates with its ARGB colour.
    /// </summary>
    public struct ColoredVertex
    {
        public const VertexFormat Format = VertexFormat.Position | VertexFormat.Diffuse;

        public float X, Y, Z;
        public int Color;

        public ColoredVertex(float x, float y, int color)
        {
            X = x;
            Y = y;
            Z = 0;
            Color = color;
        }
    }

    /// <summary>
    /// A vertex in pixel coordinates with its texture coordinates.
    /// </summary>
    public struct TexturedVertex
    {
        public const VertexFormat Format = VertexFormat.Position | VertexFormat.Texture1;

        public float X, Y, Z;
        public float U, V;

        public TexturedVertex(float x, float y, float u, float v)
        {
            X = x;
            Y = y;
            Z = 0;
            U = u;
            V = v;
        }
    }

    public interface IVertexBuffer<T> where T : struct
    {
        void Add(T vertex);
    }

    /// <summary>
    /// Triangles to draw on a Direct3D device as one triangle list. Open starts the geometry anew and
    /// closing it fixes the array that Draw hands to the device; Reset attaches the buffer to a
    /// (new) device and Release detaches it.
    /// </summary>
    public class DrawingVertexBuffer<T> : IVertexBuffer<T>, IDisposable where T : struct
    {
        private static readonly VertexFormat format = typeof(T) == typeof(TexturedVertex) ? TexturedVertex.Format : ColoredVertex.Format;

        private readonly List<T> vertices;
        private T[] array = new T[0];
        private Device device;

        public DrawingVertexBuffer()
            : this(256)
        {
        }

        public DrawingVertexBuffer(int capacity)
        {
            vertices = new List<T>(capacity);
        }

        public bool IsEmpty => vertices.Count == 0;

        public void Add(T vertex)
        {
            vertices.Add(vertex);
        }

        public IDisposable Open()
        {
            vertices.Clear();
            return new Disposer(() => array = vertices.ToArray());
        }

        public void Clear()
        {
            vertices.Clear();
            array = new T[0];
        }

        public void Draw()
        {
            if (device == null || device.Disposed || array.Length < 3) return;
            device.VertexFormat = format;
            device.DrawUserPrimitives(PrimitiveType.TriangleList, array.Length / 3, array);
        }

        public void Reset(Device device)
        {
            this.device = device;
        }

        public void Release()
        {
            device = null;
        }

        public void Dispose()
        {
            Release();
            Clear();
        }
    }

    public static class DrawingVertexBufferExtensions
    {
        public static void AddTriangle(IVertexBuffer<ColoredVertex> buffer, Vector2 a, Vector2 b, Vector2 c, int color)
        {
            buffer.Add(new ColoredVertex(a.X, a.Y, color));
            buffer.Add(new ColoredVertex(b.X, b.Y, color));
            buffer.Add(new ColoredVertex(c.X, c.Y, color));
        }

        /// <summary>
        /// A square dot of the given size centred on the point.
        /// </summary>
        public static void AddPoint(IVertexBuffer<ColoredVertex> buffer, Vector2 point, int color, float size)
        {
            AddRectangle(buffer, point.X - size / 2, point.Y - size / 2, size, size, color);
        }

        public static void AddRectangle(IVertexBuffer<ColoredVertex> buffer, float x, float y, float width, float height, int color)
        {
            AddRectangle(buffer, new Vector2(x, y), new Vector2(x + width, y), new Vector2(x + width, y + height), new Vector2(x, y + height), color);
        }

        /// <summary>
        /// A quadrilateral through the four corners in order.
        /// </summary>
        public static void AddRectangle(IVertexBuffer<ColoredVertex> buffer, Vector2 a, Vector2 b, Vector2 c, Vector2 d, int color)
        {
            AddTriangle(buffer, a, b, c, color);
            AddTriangle(buffer, a, c, d, color);
        }

        /// <summary>
        /// A rectangle whose texture runs from (u, v) over (uWidth, vHeight).
        /// </summary>
        public static void AddRectangle(IVertexBuffer<TexturedVertex> buffer, float x, float y, float width, float height, float u, float v, float uWidth, float vHeight)
        {
            var a = new TexturedVertex(x, y, u, v);
            var b = new TexturedVertex(x + width, y, u + uWidth, v);
            var c = new TexturedVertex(x + width, y + height, u + uWidth, v + vHeight);
            var d = new TexturedVertex(x, y + height, u, v + vHeight);
            buffer.Add(a);
            buffer.Add(b);
            buffer.Add(c);
            buffer.Add(a);
            buffer.Add(c);
            buffer.Add(d);
        }
    }
}
