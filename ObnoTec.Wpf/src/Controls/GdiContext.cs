/*
 * Queues GDI+ drawing operations as closures and replays them on a worker thread into a back
 * buffer. The back buffer's raw pixels are then copied into a front buffer that WPF shows as an
 * InteropBitmap. Callers queue plain rectangles and lines directly, build EMG traces through
 * EmgSetup, EmgLine and EmgDraw, and build patterned stimulation bands through StimStart,
 * StimLine, StimBreak and StimDraw. State goes from Idle to Drawing in DrawAll, to Ready when the
 * worker finishes, and back to Idle in Present. Operations should be queued only while Idle,
 * because the worker enumerates the same list.
 */
using ObnoTec.Controls.Graphs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Interop;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Represents a class that handles all the GDI related drawing and double buffering. This class is not thread-safe.
    /// </summary>
    class GdiContext : IDisposable
    {
        #region Fields

        /// <summary>
        /// Operations queued since the last DrawAll. They run in insertion order, so later entries
        /// paint over earlier ones, and the list is emptied after each replay.
        /// </summary>
        private List<Action<Graphics>> actions = new List<Action<Graphics>>();

        /// <summary>
        /// The back buffer receives all GDI+ drawing through graphics. The front buffer only
        /// receives whole-frame copies in Present, and it is the one WPF displays.
        /// </summary>
        private InteropSurface backBuffer;
        private InteropSurface frontBuffer;

        /// <summary>
        /// The EMG run being built. The stroke holds only the segments, while the fill holds the
        /// same segments plus vertical edges down to emgHeight so it closes into an area. EmgDraw
        /// hands both paths to a queued action and replaces them with new ones.
        /// </summary>
        private GraphicsPath emgStroke = new GraphicsPath();
        private GraphicsPath emgFill = new GraphicsPath();

        private GraphicsPath stimPath = new GraphicsPath();

        private bool disposed = false;

        /// <summary>
        /// emgClean stays true until a segment is added after the last flush. The first EmgLine of
        /// a run uses it to add the fill's left edge.
        /// </summary>
        private bool emgFilled = false;
        private bool emgClean = true;
        
        /// <summary>
        /// True when the next StimLine starts a new figure, so its start point must be remembered
        /// for closing the figure along the baseline.
        /// </summary>
        private bool stimStart = true;
        
        private float emgThickness = 2.0f;
        private float emgHeight = 1.0f;

        private float emgLastX = 0.0f;
        private float emgLastY = 0.0f;

        /// <summary>
        /// Start point, last point and closing baseline of the current stimulation figure.
        /// StimBreak uses them to bring the outline down to the baseline and back to its start.
        /// </summary>
        private float stimStartX;
        private float stimStartY;
        private float stimLastX;
        private float stimLastY;
        private float stimBaseLine;

        /// <summary>
        /// Bound to the back buffer's bitmap. It stays null when the context has no area and is set
        /// to null on Dispose; in both cases DrawAll discards queued work.
        /// </summary>
        private Graphics graphics;

        /// <summary>
        /// Held by the worker while it replays actions and by Dispose, so disposal waits for a
        /// replay in progress to finish.
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// One texture brush per stimulation band slot 0 to 3, each paired with the colour it was
        /// built for.
        /// </summary>
        private TextureBrush[] stimBrushes = new TextureBrush[4];
        private int[] stimColors = new int[4];

        /// <summary>
        /// Pen cache to de-duplicate all pens.
        /// </summary>
        private Dictionary<PenInfo, Pen> pens = new Dictionary<PenInfo, Pen>();

        /// <summary>
        /// Brush cache to de-duplicate all brushes so that Color.GetHashCode can produce correct results for comparison.
        /// </summary>
        private Dictionary<int, Brush> brushes = new Dictionary<int, Brush>();

        #endregion

        #region Properties

        /// <summary>
        /// Gets the width of the context.
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Gets the height of the context.
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the context is currently drawing.
        /// </summary>
        public bool Drawing { get; private set; }

        /// <summary>
        /// Gets the current state of the context.
        /// </summary>
        public GdiContextState State { get; private set; }

        /// <summary>
        /// Gets the current front buffer's <see cref="InteropBitmap"/> bitmap source.
        /// </summary>
        public InteropBitmap Source
        {
            // Null when the context was created with a zero or negative size, or after disposal.
            get { return frontBuffer == null ? null : frontBuffer.Source; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <c>GdiContext</c> class.
        /// </summary>
        /// <param name="width">The initial width of the context.</param>
        /// <param name="height">The initial height of the context.</param>
        public GdiContext(int width, int height, bool lowQuality)
        {
            Width = width;
            Height = height;

            // Buffers and graphics are created only for a positive size. Otherwise Clear, Present
            // and DrawAll leave pixels untouched. lowQuality keeps the default smoothing instead
            // of anti-aliasing.
            if (width > 0 && height > 0)
            {
                // Create buffers
                frontBuffer = new InteropSurface(width, height);
                backBuffer = new InteropSurface(width, height);

                // Initialized buffers
                graphics = Graphics.FromImage(backBuffer.Bitmap);

                if (!lowQuality)
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
            }

            // Update state
            State = GdiContextState.Idle;
        }

        /// <summary>
        /// Finalizes an instance of the <c>GdiContext</c> class.
        /// </summary>
        ~GdiContext()
        {
            Dispose();
        }

        #endregion

        #region Context control

        /// <summary>
        /// Clears the back buffer by copying a single color to every pixel.
        /// </summary>
        /// <param name="color">The 32-bit color to copy to all the pixels.</param>
        public unsafe void Clear(uint color)
        {
            if (backBuffer != null)
            {
                // Writes Width * Height packed 32-bit values from the buffer's first pixel, so
                // every pixel gets the same colour without going through GDI+.
                uint* back = backBuffer.Pointer;
                int length = Width * Height;

                for (int i = 0; i < length; ++i)
                    back[i] = color;
            }
        }

        /// <summary>
        /// Copies the current back buffer to the front buffer. Used to present or "display" the quickly-drawn back buffer to the user.
        /// </summary>
        public unsafe void Present()
        {
            if (backBuffer != null)
            {
                // Copies pixel by pixel on the calling thread.
                uint* back = backBuffer.Pointer;
                uint* front = frontBuffer.Pointer;
                int length = Width * Height;

                for (int i = 0; i < length; ++i)
                    front[i] = back[i];

                // Writes to the InteropBitmap's memory are not picked up by WPF until Invalidate
                // is called.
                Source.Invalidate();
            }

            // Set to Idle even when there are no buffers, so a caller waiting for Idle can start
            // the next frame.
            State = GdiContextState.Idle;
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Begins drawing all operations queued up after <c>Clear</c> or <c>Present</c> were called. State will be changed to <c>Ready</c> upon completion; call <c>Present</c> to copy the back buffer to the front buffer for display.
        /// </summary>
        public void DrawAll()
        {
            // Marked Drawing before the worker starts, so a caller polling State sees the frame as
            // busy at once rather than only after the worker takes the lock.
            lock (locker)
            {
                // Update status
                State = GdiContextState.Drawing;
            }

            // Perform asynchronously
            ThreadHelper.Start(() =>
            {
                // Replays the queue on a thread started by ThreadHelper.Start. When graphics is
                // null, the actions are dropped without running.
                lock (locker)
                {
                    if (graphics != null)
                    {
                        foreach (var action in actions)
                        {
                            action(graphics);
                        }
                    }
    
                    actions.Clear();
 
                    // Ready tells the owner that the back buffer holds a complete frame and
                    // Present can copy it.
                    State = GdiContextState.Ready;
                }
            }, null, "GdiContext.DrawAll", ThreadPriority.Normal);
        }

        /// <summary>
        /// Renders the specified filled rectangle.
        /// </summary>
        /// <param name="color">The 32-bit color of the rectangle.</param>
        /// <param name="x">The x-coordinate of the rectangle.</param>
        /// <param name="y">The y-coordinate of the rectangle.</param>
        /// <param name="width">The width of the rectangle.</param>
        /// <param name="height">The height of the rectangle.</param>
        public void FillRectangle(int color, float x, float y, float width, float height)
        {
            // Brushes and pens are fetched inside the queued actions, so the caches are only
            // touched during replay, under the lock.
            actions.Add((g) => g.FillRectangle(GetBrush(color), x, y, width, height));
        }

        /// <summary>
        /// Renders the specified line.
        /// </summary>
        /// <param name="color">The 32-bit color of the line.</param>
        /// <param name="width">The thickness of the line.</param>
        /// <param name="x1">The x-coordinate of the starting point of the line.</param>
        /// <param name="y1">The y-coordinate of the starting point of the line.</param>
        /// <param name="x2">The x-coordinate of the ending point of the line.</param>
        /// <param name="y2">The y-coordinate of the ending point of the line.</param>
        public void DrawLine(int color, float width, float x1, float y1, float x2, float y2)
        {
            actions.Add((g) => g.DrawLine(GetPen(color, width, false), x1, y1, x2, y2));
        }

        /// <summary>
        /// Sets up the parameters for the EMG line.
        /// </summary>
        /// <param name="filled">A value indicating whether the line should be filled downwards.</param>
        /// <param name="height">The height of the context.</param>
        /// <param name="thickness">The thickness of the line.</param>
        public void EmgSetup(bool filled, float height, float thickness)
        {
            // Applies to segments added afterwards, so the caller sets it before the first EmgLine
            // of a trace. emgHeight is the y-coordinate that the fill drops to.
            emgFilled = filled;
            emgHeight = height;
            emgThickness = thickness;
        }

        /// <summary>
        /// Adds the specified line to the EMG graph to be drawn by the next call to <see cref="EmgDraw"/>.
        /// </summary>
        /// <param name="ax">The x-coordinate of the starting point of the line.</param>
        /// <param name="ay">The y-coordinate of the starting point of the line.</param>
        /// <param name="bx">The x-coordinate of the ending point of the line.</param>
        /// <param name="by">The y-coordinate of the ending point of the line.</param>
        public void EmgLine(float ax, float ay, float bx, float by)
        {
            // The first segment of a run starts the fill with a vertical edge from emgHeight up to
            // its start point. For example, with emgHeight 300 and a first segment from (10, 120)
            // to (20, 80), the fill gets (10, 300)-(10, 120) and then (10, 120)-(20, 80).
            if (emgClean && emgFilled)
                emgFill.AddLine(ax, emgHeight, ax, ay);
            
            if (emgFilled)
                emgFill.AddLine(ax, ay, bx, by);

            // GraphicsPath joins each added line to the previous one's end point within a figure,
            // so consecutive segments form one polyline.
            emgStroke.AddLine(ax, ay, bx, by);

            // The end point is kept so EmgDraw can drop the fill's right edge from there to
            // emgHeight.
            emgClean = false;
            emgLastX = bx;
            emgLastY = by;
        }

        /// <summary>
        /// Draws all the lines that were added to the EMG graph by a previous call to <see cref="EmgLine"/>.
        /// </summary>
        public void EmgDraw(int color)
        {
            // Does nothing when no segment was added, so callers can flush at any time, including
            // with a placeholder colour before any run exists.
            if (!emgClean)
            {
                if (emgFilled)
                {
                    var fill = emgFill;
                    // Closes the fill with a right edge down to emgHeight. Together with the left
                    // edge from EmgLine, the area lies between the trace and emgHeight.
                    emgFill.AddLine(emgLastX, emgLastY, emgLastX, emgHeight);
                    // The fill keeps the colour's RGB but replaces its alpha with 0x64, so the
                    // area is translucent beneath the stroke queued next.
                    actions.Add((g) => { var brush = GetBrush(0x64 << 24 | color & 0xFFFFFF); g.FillPath(brush, fill); fill.Dispose(); });
                    // The queued action captured the current path objects, so fresh ones are
                    // allocated instead of clearing them. Clearing would empty the paths before
                    // the worker draws them.
                    emgFill = new GraphicsPath();
                }

                var stroke = emgStroke;
                var thickness = emgThickness;
                // Round joins and caps smooth the corners between short segments. The thickness is
                // copied to a local so a later EmgSetup does not change this run.
                actions.Add((g) => { var pen = GetPen(color, thickness, true); g.DrawPath(pen, stroke); stroke.Dispose(); });
                emgStroke = new GraphicsPath();
                
                emgClean = true;
                emgLastX = 0;
                emgLastY = 0;
            }
        }

        /// <summary>
        /// Starts a new stimulation outline that closes to the given baseline. Any earlier path
        /// object stays with the action that captured it.
        /// </summary>
        public void StimStart(float baseLine)
        {
            stimBaseLine = baseLine;
            stimPath = new GraphicsPath();
            stimPath.StartFigure();
            stimStart = true;
        }

        /// <summary>
        /// Records the figure's start on its first segment. Later segments are joined to the
        /// previous end by GraphicsPath.
        /// </summary>
        public void StimLine(float ax, float ay, float bx, float by)
        {
            stimPath.AddLine(ax, ay, bx, by);
            
            if (stimStart)
            {
                stimStartX = ax;
                stimStartY = ay;
                stimStart = false;
            }

            stimLastX = bx;
            stimLastY = by;
        }

        /// <summary>
        /// Turns the open figure into an area: down from the last point to the baseline (skipped if
        /// already there), back along the baseline to the start x, then closed. For a figure from
        /// (10, base) to (50, base - 30), it adds (50, base - 30)-(50, base) and (50, base)-(10,
        /// base). It does nothing if no segment was added since the last break.
        /// </summary>
        public void StimBreak()
        {
            if (!stimStart)
            {
                if (stimLastY != stimBaseLine) 
                    stimPath.AddLine(stimLastX, stimLastY, stimLastX, stimBaseLine);
                stimPath.AddLine(stimLastX, stimBaseLine, stimStartX, stimBaseLine);
                stimPath.CloseFigure();
                stimPath.StartFigure();
                stimStart = true;
            }
        }

        /// <summary>
        /// Closes any open figure, queues one fill and outline for the whole path, and then starts
        /// a fresh path on the same baseline.
        /// </summary>
        public void StimDraw(int index, int color, float scaleX, float offset)
        {
            StimBreak();
            var path = stimPath;

            actions.Add((g) =>
            {
                var brush = GetStimBrush(index, color);
                // The texture is reset and transformed for each draw, shifted by the scroll offset
                // in pixels and scaled by scaleX/100, so the pattern moves and stretches with the
                // time axis. For example, scaleX 80 and offset 10 give a shift of -800 px and a
                // scale of 0.8.
                brush.ResetTransform();
                brush.TranslateTransform(scaleX * -offset, 0);
                brush.ScaleTransform(scaleX / 100, scaleX / 100);

                g.FillPath(brush, path);

                var pen = GetPen(color, 2, false);
                g.DrawPath(pen, path);

                // The action owns the captured path and disposes it after drawing, because
                // StimStart has already replaced stimPath.
                path.Dispose();
            });

            StimStart(stimBaseLine);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Rebuilds a slot's pattern brush only when its colour changes, disposing the old one.
        /// Otherwise the same brush is reused every frame.
        /// </summary>
        private TextureBrush GetStimBrush(int index, int color)
        {
            // Create pattern on color change
            if (stimBrushes[index] == null || stimColors[index] != color)
            {
                if (stimBrushes[index] != null)
                {
                    stimBrushes[index].Dispose();
                }

                stimColors[index] = color;
                stimBrushes[index] = new TextureBrush(TextureExtensions.StimPattern(Color.FromArgb(color)));
            }

            return stimBrushes[index];
        }

        /// <summary>
        /// Returns the <see cref="Brush"/> corresponding to the specified color. Created brushes are cached to reduce allocations.
        /// </summary>
        /// <param name="color">The 32-bit packed ARGB color to get the brush of.</param>
        /// <returns>The brush corresponding to the specified color.</returns>
        private Brush GetBrush(int color)
        {
            Brush brush = null;

            // Keyed by the packed ARGB value, so each distinct colour gets a single SolidBrush for
            // the life of the context.
            if (!brushes.TryGetValue(color, out brush))
                brushes.Add(color, brush = new SolidBrush(Color.FromArgb(color)));

            return brush;
        }

        /// <summary>
        /// Pen cache key. The struct's default field-by-field equality decides matches, and
        /// GetHashCode combines the same three fields.
        /// </summary>
        private struct PenInfo
        {
            public int Color;
            public float Width;
            public bool IsRound;

            public PenInfo(int color, float width, bool isRound)
            {
                Color = color;
                Width = width;
                IsRound = isRound;
            }

            public override int GetHashCode()
            {
                return Color.GetHashCode() ^ Width.GetHashCode() ^ IsRound.GetHashCode();
            }
        }

        /// <summary>
        /// Returns the <see cref="Pen"/> corresponding to the specified color. Created pens are cached to reduce allocations and also make sure the created pen respects the graphic context's settings.
        /// </summary>
        /// <param name="color">The 32-bit packed ARGB color to get the pen of.</param>
        /// <param name="width">The thickness of the pen.</param>
        /// <param name="isRound">A value indicating whether the pen uses round joins and caps.</param>
        /// <returns>The pen corresponding to the specified color.</returns>
        private Pen GetPen(int color, float width, bool isRound = false)
        {
            Pen pen = null;
            var info = new PenInfo(color, width, isRound);

            if (!pens.TryGetValue(info, out pen))
            {
                // The pen takes its colour from the cached brush of the same packed value.
                pen = new Pen(GetBrush(color), width);

                if (isRound)
                {
                    pen.LineJoin = LineJoin.Round;
                    pen.EndCap = LineCap.Round;
                    pen.StartCap = LineCap.Round;
                }

                pens.Add(info, pen);
            }

            return pen;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases all resources used by the current instance of the <c>GdiContext</c> class.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                // The lock makes disposal wait for a replay in progress. Setting graphics to null
                // first means a replay that starts later runs no actions.
                lock (locker)
                {
                    // Dispose buffers
                    graphics?.Dispose();
                    graphics = null;
                    for (int i = 0; i < stimBrushes.Length; ++i)
                    {
                        if (stimBrushes[i] != null)
                        {
                            stimBrushes[i].Dispose();
                            stimBrushes[i] = null;
                        }
                    }
                    foreach (var brush in brushes.Values) brush.Dispose();
                    foreach (var pen in pens.Values) pen.Dispose();
                    brushes.Clear();
                    pens.Clear();
                    if (backBuffer != null)
                    {
                        backBuffer.Dispose();
                        backBuffer = null;
                    }
                    if (frontBuffer != null)
                    {
                        frontBuffer.Dispose();
                        frontBuffer = null;
                    }
                    if (emgStroke != null)
                    {
                        emgStroke.Dispose();
                        emgStroke = null;
                    }
                    if (emgFill != null)
                    {
                        emgFill.Dispose();
                        emgFill = null;
                    }
                    if (stimPath != null)
                    {
                        stimPath.Dispose();
                        stimPath = null;
                    }
                
                    // Indicate disposed
                    disposed = true;               
                }
            }
        }

        #endregion
    }
}
