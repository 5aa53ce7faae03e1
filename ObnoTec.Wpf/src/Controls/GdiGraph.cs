/*
 * Shows sample data as a WPF control. On every composition frame, it turns bound sample lists into
 * queued GdiContext operations and displays the context's front buffer in an Image. Property,
 * collection, size and visibility changes set changed. OnRendering presents a finished frame when
 * the context is Ready, and starts Redraw only when the context is Idle, changed and visible, so
 * one frame at most is in flight. Time maps to x as (Time - Offset) * ActualWidth / ScaleX, and
 * value maps to y measured up from the bottom edge.
 */
using ObnoTec.Controls.Graphs;
using ObnoTec.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ObnoTec.Controls
{
    public class GdiGraph : GraphBaseControl
    {
        private Image image;
        private GdiContext context;
        private bool lowQuality;

        #region Constructor

        public GdiGraph() : this(false) { } 

        public GdiGraph(bool lowQuality)
        {
            this.lowQuality = lowQuality;
            // The Image is the only child, and Initialize points its Source at the context's
            // bitmap.
            this.Child = image = new Image();
            this.Loaded += GdiGraph_Loaded;
            this.SnapsToDevicePixels = true;
            this.image.SnapsToDevicePixels = true;

            // Hooked to CompositionTarget.Rendering so presenting and scheduling run once per WPF
            // frame on the UI thread. This is skipped in the designer.
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                CompositionTarget.Rendering += OnRendering;


            // Hidden graphs skip redraws, so a visibility change marks the graph as changed to
            // catch up.
            this.IsVisibleChanged += (a, b) =>
            {
                changed = true;
            };
        }

        private void GdiGraph_Loaded(object sender, RoutedEventArgs e)
        {
            Initialize();
        }

        #endregion
        #region Private methods

        /// <summary>
        /// Present runs before the Idle check, so one frame can show the finished image and
        /// immediately queue the next.
        /// </summary>
        private void OnRendering(object sender, EventArgs e)
        {
            if (context != null)
            {
                if (context.State == GdiContextState.Ready)
                    context.Present();

                if (context.State == GdiContextState.Idle && changed && this.Visibility == Visibility.Visible)
                {
                    Redraw();
                }
            }
        }

        /// <summary>
        /// Initializes the contents of the graph.
        /// </summary>
        private void Initialize()
        {
            // Source is cleared before disposal so the Image never holds the old context's bitmap.
            // The new size is ActualWidth and ActualHeight truncated to whole pixels.
            image.Source = null;

            if (context != null)
            {
                context.Dispose();
                context = null;
            }

            context = new GdiContext((int)ActualWidth, (int)ActualHeight, lowQuality);
            image.Source = context.Source;
        }

        private object textureLocker = new object();

        /// <summary>
        /// Redraws the graph.
        /// </summary>
        private void Redraw()
        {
            // Event
            RaiseEvent(new RoutedEventArgs(RenderBufferEvent));

            // Clear all buffers
            
            context.Clear(0xFFFFFFFF);

            // Process colors
 
            var templateColor1 = TemplateColor1.ToArgb();
            var templateColor2 = TemplateColor2.ToArgb();
            var regaColor = RegaColor.ToArgb();

            // Process data
            
            bool filled = IsFilled;
            
            // Top of the work/rest bars: the top padding, plus room for marker headers when
            // headers are shown and at least one marker exists.
            float pad = (float)((ShowMarkers && MarkerHeaders && Markers != null && Markers.Count > 0 ? Constants.GraphsMarkerHeight : 0) + Constants.GraphsTopPadding);

            // Sample dots and their graphPoints entries are produced only when ScaleX is exactly
            // 5.
            bool highRes = ScaleX == 5;
            bool atEnd = false;

            int stimCount = 4;
            double xx = this.MaximumX;
            int stimSkip = StimSkip;
            // Template thickness scales with height relative to 500 px. For example,
            // TemplateThickness 2 at ActualHeight 250 gives 1 px.
            float templateThickness = (float)(TemplateThickness * this.ActualHeight / 500.0);

            // Trailing missing stimulation series are dropped, so the height is split among series
            // up to the last present one. A missing series before that still takes a band.
            while (stimCount > 0 && GetStim(stimCount - 1) == null)
                --stimCount;
           
            for (int i = 0; i < stimCount; ++i)
            {
                // The colour index is shifted by StimSkip, while the band position and brush slot
                // stay at i.
                int n = i + stimSkip;
                int clr = GetStimColor(n).ToArgb();
                    
                DrawStim(GetStim(i), i, stimCount, xx, i, clr, ref atEnd);
            }

            // graphPoints holds dot positions for the current frame only.
            graphPoints.Clear();

            // Queue order is paint order: stimulation bands at the back, then templates, channels,
            // work/rest bars and markers, with thresholds on top.
            DrawLine(Template1, templateColor1, templateColor1, 0, templateThickness, false, false, false, ref atEnd, graphPoints);
            DrawLine(Template2, templateColor2, templateColor2, 0, templateThickness, false, false, false, ref atEnd, graphPoints);
            // Dots go to channel 1 when it exists and otherwise to channel 2, so only one of them
            // feeds graphPoints.
            DrawLine(Channel1, WorkColor1.ToArgb(), RestColor1.ToArgb(), regaColor, Constants.GraphLineThickness, filled, Channel1 != null, highRes, ref atEnd, graphPoints);
            DrawLine(Channel2, WorkColor2.ToArgb(), RestColor2.ToArgb(), regaColor, Constants.GraphLineThickness, filled, Channel1 == null, highRes, ref atEnd, graphPoints);
            DrawLine(Channel3, WorkColor3.ToArgb(), RestColor3.ToArgb(), regaColor, Constants.GraphLineThickness, filled, false, highRes, ref atEnd, graphPoints);
            DrawLine(Channel4, WorkColor4.ToArgb(), RestColor4.ToArgb(), regaColor, Constants.GraphLineThickness, filled, false, highRes, ref atEnd, graphPoints);
            DrawWorkRestLines(WorkRestLines, pad, ref atEnd);

            DrawMarkers(Markers, markerFg, markerBg, markerStart, markerEnd);

            var thresholdColor1 = WorkColor1.Darken(0.5f).ToArgb();
            var thresholdColor2 = WorkColor2.Darken(0.5f).ToArgb();

            if (IsThreshold1Enabled)
                DrawThreshold(Threshold1, thresholdColor1, ref atEnd);

            if (IsThreshold2Enabled)
                DrawThreshold(Threshold2, thresholdColor2, ref atEnd);
            
            context.DrawAll();

            // Cleared after queuing, so a change arriving later triggers another redraw once the
            // context is Idle again.
            changed = false;
        }

        /// <summary>
        /// Draws the specified line on the graph with a thickness.
        /// </summary>
        private void DrawLine(IList<Sample> points, int workColor, int restColor, int regaColor, float thickness, bool filled, bool addWorkRest, bool dots, ref bool drawnToEnd, List<GraphPoint> graphPoints)
        {
            if (points == null || points.Count == 0)
                return;

            float actualWidth = (float)this.ActualWidth;
            float actualHeight = (float)this.ActualHeight;
            // Gives pixels per unit on each axis. For example, ActualWidth 800 and ScaleX 10 give
            // 80 px per time unit, so a sample at Time 12.5 with Offset 10 lands at x = 200.
            float scaleX = (float)(actualWidth / this.ScaleX);
            float scaleY = (float)(actualHeight / this.ScaleY);
            float offset = (float)this.Offset;

            // Only samples from first to last are walked. Each iteration draws the segment that
            // ends at sample i.
            int first = SampleHelper.FindFirst(scaleX, offset, thickness, points);
            int last = SampleHelper.FindLast(actualWidth, scaleX, offset, thickness, points);

            bool previousVisible = first > 0 && !points[first - 1].Type.HasFlag(SampleType.Outlier);
            var hover = this.HoverPoint;

            // Tells the caller that samples lie beyond the walked range.
            if (last != points.Count - 1)
                drawnToEnd = false;

            // The fill drops to the bottom edge.
            context.EmgSetup(filled, actualHeight, thickness);

            // Segments are grouped into runs of one colour. A run is flushed through EmgDraw when
            // the colour changes or an outlier interrupts it. The starting value 0 is harmless
            // because the first flush has nothing to draw.
            int previousColor = 0x00000000;
            float ax = 0.0f, ay = 0.0f, bx = 0.0f, by = 0.0f;

            for (int i = first + 1; i <= last; ++i)
            {          
                var a = points[i - 1];
                var b = points[i];

                var aType = a.Type;
                var bType = b.Type;                

                // A segment takes the colour of its starting sample's type.
                int color = GLDXHelper.GetColor(aType, regaColor, workColor, restColor);
              
                ax = scaleX * ((float)a.Time - offset);
                bx = scaleX * ((float)b.Time - offset);
                ay = actualHeight - scaleY * (float)a.Value;
                by = actualHeight - scaleY * (float)b.Value;

                // A segment that starts at an outlier is not drawn and ends the current run,
                // leaving a gap. previousColor keeps the run's colour for the next comparison.
                if (aType.HasFlag(SampleType.Outlier))
                {
                    previousVisible = false;

                    context.EmgDraw(previousColor);
                }
                else
                {
                    // For example, samples work, work, rest, rest give segments coloured work,
                    // work, rest. The two work segments are flushed as one path before the rest
                    // segment starts a new run.
                    if (previousColor != color)
                    {
                        context.EmgDraw(previousColor);
                    }

                    context.EmgLine(ax, ay, bx, by);

                    // Each dot records the segment's start point together with its x before the
                    // offset shift.
                    if (dots)
                    {
                        var point = new GraphPoint()
                        {
                            X = ax,
                            Y = ay,
                            Value = a.Value,
                            NonOffsetX = a.Time * scaleX
                        };

                        graphPoints.Add(point);

                        bool isHover = false;

                        if (hover.HasValue)
                        {
                            var h = hover.Value;

                            // A point counts as hovered only when X, Y and Value all equal those
                            // of HoverPoint exactly.
                            if (point.X == h.X && point.Y == h.Y && point.Value == h.Value)
                                isHover = true;
                        }

                        // Dots are squares of 6 px, or 10 px when hovered, centred on the sample.
                        float ellipseSize = isHover ? 5 : 3;

                        // Ellipse
                        context.FillRectangle(color, ax - ellipseSize, ay - ellipseSize, ellipseSize * 2, ellipseSize * 2);
                    }

                    previousVisible = true;
                    previousColor = color;
                }
            }

            // Flushes the last run.
            context.EmgDraw(previousColor);
        }

        /// <summary>
        /// Draws the specified work and rest lines.
        /// </summary>
        private void DrawWorkRestLines(IList<Sample> points, float y, ref bool drawnToEnd)
        {
            if (points == null || points.Count == 0)
                return;
            
            // Bar width is half a pixel per time unit, capped at 2 px. For example, ActualWidth
            // 800 and ScaleX 1000 give 0.4 px.
            float lineWidth = (float)Math.Min(2.0, 0.5 * this.ActualWidth / this.ScaleX);
            float halfLineWidth = lineWidth * 0.5f;
            // Widened by one bar width so a bar straddling the right edge is still drawn. The x
            // scale is also taken from this widened width.
            float actualWidth = (float)this.ActualWidth + lineWidth;
            float actualHeight = (float)(this.ActualHeight);
            float scaleX = (float)(actualWidth / this.ScaleX);
            float offset = (float)this.Offset;
            int black = unchecked((int)0xFF000000);
            
            // The loop stops at the first bar past the right edge, so later points in the list are
            // never drawn. Bars left of -lineWidth are skipped.
            foreach (var point in points)
            {
                float x = ((float)point.Time - offset) * scaleX;

                if (x > actualWidth)
                {
                    drawnToEnd = false;
                    break;
                }

                // Each bar runs from y to one pixel past the bottom edge.
                if (x > -lineWidth)
                    context.FillRectangle(black, x - halfLineWidth, y, lineWidth, actualHeight - y + 1);
            }
        }

        private void DrawThreshold(IList<Sample> points, int color, ref bool drawnToEnd)
        {
            if (points == null || points.Count == 0)
                return;

            float lineWidth = 2.0f;
            float halfLineWidth = lineWidth * 0.5f;
            float actualWidth = (float)this.ActualWidth + lineWidth;
            float actualHeight = (float)this.ActualHeight;
            float scaleX = (float)(actualWidth / this.ScaleX);
            float scaleY = (float)(actualHeight / this.ScaleY);
            float offset = (float)this.Offset;
            // Starts at the first sample whose x is right of 0 and pairs it with the sample
            // before, so the level entering from the left edge is drawn. If no sample is right of
            // 0, i ends at Count and only the last level is drawn, extended.
            int i = 1;

            // Skip anything on the negaive-time side of the beginning of the screen
            for (; i < points.Count; ++i)
            {
                if (scaleX * ((float)points[i].Time - offset) > 0)
                {
                    break;
                }
            }

            for (; i <= points.Count; ++i)
            {
                var a = points[i - 1];
                // The last sample gets a synthetic end 100 time units past the right edge,
                // carrying its level off screen.
                var b = i < points.Count ? points[i] : new Sample(actualWidth / scaleX + offset + 100.0f, a.Value, SampleType.None); // Draw line beyond edge of screen for last point

                float ax = scaleX * ((float)a.Time - offset);
                float ay = actualHeight - scaleY * (float)a.Value;
                float bx = scaleX * ((float)b.Time - offset);
                float by = actualHeight - scaleY * (float)b.Value;

                // The walk stops at the first level that starts past the right edge.
                if (ax > actualWidth)
                {
                    drawnToEnd = false;
                    break;
                }

                // Draws a step: a horizontal line at a's level up to b's x, then a vertical line
                // at b's x from b's level to a's.
                context.DrawLine(color, lineWidth, ax, ay, bx, ay);
                context.DrawLine(color, lineWidth, bx, by, bx, ay);
            }
        }

        private void DrawMarkers(IEnumerable<GraphMarker> markers, int fg, int bg, double markerStart, double markerEnd)
        {
            float actualWidth = (float)this.ActualWidth;
            float actualHeight = (float)this.ActualHeight;
            float scaleX = (float)(actualWidth / this.ScaleX);
            float scaleY = (float)(actualHeight / this.ScaleY);
            float offset = (float)this.Offset;
            bool bracket = this.MarkerHeaders;
            float bracketSize = 2;
            float bracketHeightV = (float)Constants.GraphsMarkerHeight;

            float a, b, c;

            // Each stored marker gets a header bar of GraphsMarkerHeight when MarkerHeaders is on,
            // a background band over the full height, and 2 px edge lines. The colours come from
            // the marker or artifact pair, chosen by type.
            if (this.ShowMarkers && markers != null)
            {
                foreach (var m in markers)
                {
                    a = (((float)m.StartTime.TotalSeconds - offset) * scaleX);
                    b = ((float)m.EndTime.TotalSeconds - offset) * scaleX;

                    // [    ]
                    fg = (m.Type == GraphMarkerType.Marker ? markerFg : artifactFg);
                    bg = (m.Type == GraphMarkerType.Marker ? markerBg : artifactBg);

                    if (bracket)
                        context.FillRectangle(fg, a, -1, b - a, bracketHeightV + 1);

                    context.FillRectangle(bg, a, 0, b - a, actualHeight + 1);

                    // |
                    context.DrawLine(fg, bracketSize, a, -1, a, actualHeight + 2);
                    
                    //    |
                    context.DrawLine(fg, bracketSize, b, -1, b, actualHeight + 2);
                }
            }

            // A negative markerStart or markerEnd means no marker is being added.
            // OnIsAddingMarkerChanged sets both to -1.
            if (markerStart >= 0 && markerEnd >= 0)
            {
                // Ordering the ends lets the range be dragged in either direction. For example,
                // start 5.0 and end 3.0 draw the span from 3.0 to 5.0.
                double start = Math.Min(markerStart, markerEnd);
                double end = Math.Max(markerStart, markerEnd);

                // Prevent creating a duplicate marker that already exists
                bool duplicate = markers != null && markers.Any(m => Math.Abs(m.StartTime.TotalSeconds - start) < 0.001 && Math.Abs(m.EndTime.TotalSeconds - end) < 0.001);

                // A stored marker whose two ends both lie within 0.001 s already draws this span.
                if (!duplicate)
                {
                    a = (float)((start - offset) * scaleX);
                    b = (float)((end - offset) * scaleX);
                    c = b - a;

                    // [    ]
                    fg = this.AddingMarkerType == GraphMarkerType.Marker ? markerFg : artifactFg;
                    bg = this.AddingMarkerType == GraphMarkerType.Marker ? markerBg : artifactBg;

                    if (bracket)
                        context.FillRectangle(fg, a, -1, c, bracketHeightV + 1);

                    context.FillRectangle(bg, a, 0, c, actualHeight + 1);

                    // |
                    context.DrawLine(fg, bracketSize, a, -1, a, actualHeight + 2);

                    //    |
                    context.DrawLine(fg, bracketSize, b, -1, b, actualHeight + 2);
                }
            }
        }

        /// <summary>
        /// Draws a specified stimulation path.
        /// </summary>
        private void DrawStim(IList<Sample> points, int number, int count, double maxX, int index, int color, ref bool drawnToEnd)
        {
            if (points == null || points.Count == 0)
                return;

            float actualWidth = (float)this.ActualWidth;
            float actualHeight = (float)this.ActualHeight;
            float scaleX = (float)(actualWidth / this.ScaleX);
            float offset = (float)this.Offset;
            float pad = (float)(Constants.GraphsTopPadding);
            // Bands split the height below the top padding equally, with band 0 sitting on the
            // bottom edge. For example, ActualHeight 400, padding 40 and three bands give 120 px
            // bands, and band 1's baseline is at y = 280. GraphsMaxStim fills a band's height.
            float height = (actualHeight - pad) / count;
            float max = (float)Constants.GraphsMaxStim;
            float scaleY = height / max;
            float baseline = actualHeight - (number * height);
            float lineWidth = 2;
            float halfLineWidth = lineWidth / 2;

            float prev = 0.0f;
            int overlay = 0x446B906D;
            int i = 1;

            context.StimStart(baseline);

            // Leaves i at the first sample after Offset, so the first segment starts with the
            // sample before it and covers the left edge.
            for (; i < points.Count; ++i)
            {
                if (points[i].Time > offset)
                {
                    break;
                }
            }

            for (; i <= points.Count; ++i)
            {
                var a = points[i - 1];
                // The last sample is paired with a synthetic zero-valued end at maxX, so its level
                // runs to MaximumX.
                var b = i < points.Count ? points[i] : new Sample(maxX, 0, SampleType.None);

                // Break
                if (a.Type.HasFlag(SampleType.Outlier))
                {
                    // An outlier closes the current figure, and nothing is drawn for its segment.
                    context.StimBreak();
                    continue;
                }

                // Each segment is a flat step at a's level from ax to bx. b's height is kept only
                // in prev.
                float ah = (float)(a.Value) * scaleY;
                float bh = (float)(b.Value) * scaleY;
                float ax = scaleX * ((float)a.Time - offset);
                float bx = scaleX * ((float)b.Time - offset);
                float aw = bx - ax;

                if (ax - halfLineWidth > actualWidth)
                {
                    drawnToEnd = false;
                    break;
                }

                // Only band 0 lays the overlay over the full height for each segment span, so the
                // overlay is not repeated per band.
                if (index == 0)
                    context.FillRectangle(overlay, ax, -1, aw, actualHeight + 2);

                // On the first segment prev is 0, so the figure begins with a vertical edge from
                // the baseline up to a's level.
                if (prev == 0)
                    context.StimLine(ax, baseline, ax, baseline - ah);

                context.StimLine(ax, baseline - ah, bx, baseline - ah);

                prev = bh;
            }

            // Queues the whole band as one patterned fill and outline in brush slot index.
            context.StimDraw(index, color, scaleX, offset);
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Raised when the render size of this instance changes.
        /// </summary>
        /// <param name="sizeInfo">Information about the old and new size of this instance.</param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // A new size needs buffers of that size, so the context is rebuilt and a redraw is
            // requested.
            base.OnRenderSizeChanged(sizeInfo);

            Initialize();
            changed = true;
        }

        protected override void OnCollectionChanged()
        {
            changed = true;
        }

        protected override void OnPropertyChanged(string name)
        {
            changed = true;
        }

        protected override void OnIsAddingMarkerChanged()
        {
            // Discards the pending marker range so DrawMarkers stops drawing it.
            markerStart = -1;
            markerEnd = -1;
            changed = true;
        }

        #endregion

        #region Disposal

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            CompositionTarget.Rendering -= OnRendering;

            // OnRendering skips a null context, so setting it to null stops further presents and
            // redraws.
            if (context != null)
            {
                context.Dispose();
                context = null;
            }
        }

        #endregion
    }
}
