/*
 * Turns time-stamped samples and markers into triangles and rectangles in vertex buffers for a
 * graph control. Each sample maps to x = (Time − Offset) · ActualWidth / ScaleX and y = Value ·
 * ActualHeight / ScaleY. The line and range methods use SampleHelper to limit work to a visible
 * index range. The threshold, work/rest and stimulation methods scan forward from the left edge
 * and stop at the first step or bar past the right edge. Every method that takes drawnToEnd only
 * ever clears it when drawing stops before the last sample, so the flag keeps whatever value the
 * caller passed in otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ObnoTec.Models;
using SlimDX;

namespace ObnoTec.Controls.Graphs {
    /// <summary>
    /// Builds vertex geometry for graph lines, ranges, thresholds, stimulation bars and markers.
    /// </summary>
    internal static class GLDXHelper {
        /// <summary>
        /// Draws the polyline one segment at a time. Each pair of neighbouring samples becomes a
        /// quad extending w on either side of the segment. Options add a fill down to y = 0, hover
        /// dots recorded in graphPoints, and either round caps (thickness above 10) or wedges at
        /// the joints. A segment takes its colour from the type of its first sample.
        /// </summary>
        public static void DrawLine(GraphBaseControl graph, IVertexBuffer<ColoredVertex> buffer, IList<Sample> points,
            int workColor, int restColor, int regaColor, float thickness, bool filled, bool addWorkRest, bool dots, ref bool drawnToEnd, List<GraphPoint> graphPoints) {
            if (points == null || points.Count == 0) return;
            float w = thickness * 0.5f;
            Vector2 perp1 = default;
            Vector2 perp2 = default;
            float slope1 = 0;
            float act_width = (float)graph.ActualWidth;
            float act_height = (float)graph.ActualHeight;
            // adj_width is pixels per time unit. With ActualWidth 1000 and ScaleX 20 it is 50, so
            // a sample 5 units after Offset lands at x = 250.
            float adj_width = (float)(act_width / graph.ScaleX);
            float adj_height = (float)(act_height / graph.ScaleY);
            float offset = (float)graph.Offset;

            int beg = SampleHelper.FindFirst(adj_width, offset, thickness, points);
            int end = SampleHelper.FindLast(act_width, adj_width, offset, thickness, points);
            bool hasPerp = beg > 0 && !points[beg - 1].Type.HasFlag(SampleType.IsBackgroundPadding);

            var hoverPoint = graph.HoverPoint;

            // Track if we reached the end without clipping
            if (end != points.Count - 1) drawnToEnd = false;

            // Each iteration draws the segment from points[i - 1] to points[i]. So beg is the
            // start sample of the first segment and end is the end sample of the last one.
            for (int i = beg + 1; i <= end; i++) {
                Sample s1 = points[i - 1];
                Sample s2 = points[i];

                float t1 = (float)s1.Time;
                float t2 = (float)s2.Time;
                float v1 = (float)s1.Value;
                float v2 = (float)s2.Value;

                SampleType type1 = s1.Type;
                SampleType type2 = s2.Type;

                // Handle background padding markers
                if (type1.HasFlag(SampleType.IsBackgroundPadding)) {
                    // A segment that starts on a padding sample is not drawn. The saved joint
                    // state is cleared, so the next drawn segment gets no wedge bridging the gap.
                    perp1 = default;
                    perp2 = default;
                    slope1 = 0;
                    hasPerp = false;
                    continue;
                }

                int color = GetColor(type1, regaColor, workColor, restColor);
                Vector2 c1 = new Vector2(adj_width * (t1 - offset), adj_height * v1);
                Vector2 c2 = new Vector2(adj_width * (t2 - offset), adj_height * v2);

                // Fill area under curve
                if (filled) {
                    var lineTop1 = new Vector2(c1.X, c1.Y);
                    var lineTop2 = new Vector2(c2.X, c2.Y);
                    var lineBottom1 = new Vector2(c1.X, 0);
                    var lineBottom2 = new Vector2(c2.X, 0);
                    // Keeps the segment's RGB and replaces only its alpha byte.
                    int shortenedColor = 0x64000000 | (color & 0xFFFFFF); // 40% opacity
                    // The two triangles cover the trapezoid between the segment and y = 0, so
                    // negative values are filled upward to zero.
                    DrawingVertexBufferExtensions.AddTriangle(buffer, lineTop1, lineBottom2, lineBottom1, shortenedColor);
                    DrawingVertexBufferExtensions.AddTriangle(buffer, lineTop2, lineBottom2, lineTop1, shortenedColor);
                }

                float dt = c2.X - c1.X;
                float dv = c2.Y - c1.Y;
                // Rotating the direction (dt, dv) by 90 degrees gives the normal, scaled to length
                // w. For example, a rightward horizontal segment with thickness 4 gives perp (0,
                // 2): its edges lie 2 above and 2 below the centre line.
                Vector2 perp = new Vector2(-dv, dt);
                perp.Normalize();
                perp *= w;

                Vector2 v1a = c1 + perp;
                Vector2 v1b = c1 - perp;
                Vector2 v2a = c2 + perp;
                Vector2 v2b = c2 - perp;

                // This is the inverse slope dx/dy. It is kept as slope1 for the next segment's
                // joint test, and for increasing time its sign is positive when the line rises.
                float slopeDiff = dt / dv;

                // Main line quad made of two triangles
                DrawingVertexBufferExtensions.AddTriangle(buffer, v1a, v2a, v2b, color);
                DrawingVertexBufferExtensions.AddTriangle(buffer, v1a, v2b, v1b, color);

                // Round caps for thick lines
                if (thickness > 10) {
                    int nextColor = GetColor(type2, regaColor, workColor, restColor);
                    // Thickness 40 gives 20 triangles per disc, thickness 12 is clamped up to 10,
                    // and thickness 200 is clamped down to 64.
                    int circleSegments = (int)MathHelper.Clamp(thickness / 2, 10, 64);
                    double angleStep = 2 * Math.PI / circleSegments;

                    // Start cap
                    for (int j = 0; j < circleSegments; j++) {
                        var p1 = new Vector2((float)Math.Sin(j * angleStep) * w,
                            (float)Math.Cos(j * angleStep) * w);
                        var p2 = new Vector2((float)Math.Sin((j + 1) * angleStep) * w,
                            (float)Math.Cos((j + 1) * angleStep) * w);
                        DrawingVertexBufferExtensions.AddTriangle(buffer, c1 + p1, c1 + p2, c1, color);
                    }

                    // End cap (only if last segment)
                    if (i == points.Count - 1) {
                        for (int j = 0; j < circleSegments; j++) {
                            var p1 = new Vector2((float)Math.Sin(j * angleStep) * w,
                                (float)Math.Cos(j * angleStep) * w);
                            var p2 = new Vector2((float)Math.Sin((j + 1) * angleStep) * w,
                                (float)Math.Cos((j + 1) * angleStep) * w);
                            DrawingVertexBufferExtensions.AddTriangle(buffer, c2 + p1, c2 + p2, c2, nextColor);
                        }
                    }
                }
                else {
                    // Closing triangle at the joint with the previous segment
                    if (hasPerp && i > beg + 1) {
                        // A rise followed by a fall (a peak) sets turnsDown and fills the +perp
                        // side, which is above the line when time increases. Without a sign
                        // change, the comparison slope1 < slopeDiff picks the side.
                        bool turnsDown = slope1 > 0 && slopeDiff < 0;
                        bool turnsUp = slope1 < 0 && slopeDiff > 0;
                        bool sameDirection = !(turnsDown || turnsUp);

                        if ((slope1 < slopeDiff && sameDirection) || turnsDown)
                            DrawingVertexBufferExtensions.AddTriangle(buffer, perp1, v1a, c1, color);
                        else
                            DrawingVertexBufferExtensions.AddTriangle(buffer, v1b, perp2, c1, color);
                    }
                }

                // Record Graph Point for Hover
                if (dots) {
                    // Only each segment's start is recorded, so the sample at end gets no dot or
                    // GraphPoint. Y is flipped to act_height − c1.Y, while the vertex keeps c1.Y;
                    // NonOffsetX ignores Offset.
                    var pt = new GraphPoint {
                        X = c1.X,
                        Y = act_height - c1.Y,
                        Value = v1,
                        NonOffsetX = t1 * adj_width
                    };
                    graphPoints.Add(pt);

                    bool isHover = false;
                    if (hoverPoint.HasValue) {
                        var hp = hoverPoint.Value;
                        // Uses exact float equality, so a hover point matches only when its X, Y
                        // and Value are bit-identical to the ones computed here.
                        if (pt.X == hp.X && pt.Y == hp.Y && pt.Value == hp.Value) isHover = true;
                    }

                    DrawingVertexBufferExtensions.AddPoint(buffer, c1, color, isHover ? 10 : 6);
                }

                // Saves this segment's end edges and inverse slope for the next iteration's joint
                // wedge.
                perp1 = v2a;
                perp2 = v2b;
                slope1 = slopeDiff;
                hasPerp = true;
            }
        }

        /// <summary>
        /// Uses the same visible range and padding handling as DrawLine, but with a single colour.
        /// The perpendicular is fixed at (0, w), so each segment is a parallelogram whose vertical
        /// thickness equals thickness at any slope. For example, thickness 6 puts the edges 3 above
        /// and 3 below each sample. There are no fills, caps, joints or dots.
        /// </summary>
        public static void DrawRange(GraphBaseControl graph, IVertexBuffer<ColoredVertex> buffer, IList<Sample> points,
            int lineColor, float thickness, ref bool drawnToEnd) {
            if (points == null || points.Count == 0) return;
            float w = thickness * 0.5f;
            Vector2 v1c = default, v2c = default;
            float act_width = (float)graph.ActualWidth;
            float act_height = (float)graph.ActualHeight;
            float adj_width = (float)(act_width / graph.ScaleX);
            float adj_height = (float)(act_height / graph.ScaleY);
            float offset = (float)graph.Offset;

            int beg = SampleHelper.FindFirst(adj_width, offset, thickness, points);
            int end = SampleHelper.FindLast(act_width, adj_width, offset, thickness, points);
            bool hasPerp = beg > 0 && !points[beg - 1].Type.HasFlag(SampleType.IsBackgroundPadding);

            var hoverPoint = graph.HoverPoint;

            // Track if we reached the end without clipping
            if (end != points.Count - 1) drawnToEnd = false;

            for (int i = beg + 1; i <= end; i++) {
                Sample s1 = points[i - 1];
                Sample s2 = points[i];

                float t1 = (float)s1.Time;
                float t2 = (float)s2.Time;
                float v1 = (float)s1.Value;
                float v2 = (float)s2.Value;

                SampleType type1 = s1.Type;
                SampleType type2 = s2.Type;

                // Handle background padding markers
                if (type1.HasFlag(SampleType.IsBackgroundPadding)) {
                    v1c = default;
                    v2c = default;
                    hasPerp = false;
                    continue;
                }

                int color = lineColor;
                Vector2 c1 = new Vector2(adj_width * (t1 - offset), adj_height * v1);
                Vector2 c2 = new Vector2(adj_width * (t2 - offset), adj_height * v2);

                float dt = c2.X - c1.X;
                float dv = c2.Y - c1.Y;
                Vector2 perp = new Vector2(0, w);

                Vector2 v1a = c1 + perp;
                Vector2 v1b = c1 - perp;
                Vector2 v2a = c2 + perp;
                Vector2 v2b = c2 - perp;

                // Quad for the range bar segment
                DrawingVertexBufferExtensions.AddTriangle(buffer, v1a, v2a, v2b, color);
                DrawingVertexBufferExtensions.AddTriangle(buffer, v1a, v2b, v1b, color);

                // Store for next segment
                v1c = v2a;
                v2c = v2b;
                hasPerp = true;
            }
        }

        /// <summary>
        /// Draws a bar centred on each sample's time, spanning from y = −1 up to act_height − y.
        /// Width w = min(2, 0.5 · ActualWidth / ScaleX): ActualWidth 800 with ScaleX 1000 gives
        /// 0.4.
        /// </summary>
        public static void DrawWorkRestLines(GraphBaseControl graph, IVertexBuffer<ColoredVertex> buffer, IList<Sample> points, float y, ref bool drawnToEnd) {
            if (points == null || points.Count == 0) return;
            float w = (float)Math.Min(2, 0.5 * graph.ActualWidth / graph.ScaleX);
            float h = w * 0.5f;
            // Widening by w lets a bar whose centre lies just past the right edge still be drawn.
            // This widened width also feeds adj_width.
            float act_width = (float)graph.ActualWidth + w;
            float act_height = (float)graph.ActualHeight;

            int color = Colors.Black.ToArgb();
            float adj_width = (float)(act_width / graph.ScaleX);
            float offset = (float)graph.Offset;

            // Samples must be in time order. The loop stops at the first position past the widened
            // width and clears drawnToEnd, and bars more than w left of zero are skipped.
            foreach (var time in points) {
                float position = ((float)time.Time - offset) * adj_width;
                if (position > act_width) {
                    drawnToEnd = false;
                    break;
                }

                if (position > -w)
                    DrawingVertexBufferExtensions.AddRectangle(buffer, position - h, -1, w, act_height - y + 1, color);
            }
        }

        /// <summary>
        /// Draws a step line. Each sample's value is held horizontally until the next sample's
        /// time, and a vertical riser then joins the next value. Width is widened by thickness, so
        /// edge-straddling steps are kept.
        /// </summary>
        public static void DrawThreshold(GraphBaseControl graph, IVertexBuffer<ColoredVertex> buffer, IList<Sample> points, int color, float thickness, ref bool drawnToEnd) {
            if (points == null || points.Count == 0) return;
            float w = thickness * 0.5f;
            float act_width = (float)graph.ActualWidth + thickness;
            float act_height = (float)graph.ActualHeight;

            float adj_width = (float)(act_width / graph.ScaleX);
            float adj_height = (float)(act_height / graph.ScaleY);
            float offset = (float)graph.Offset;

            // Stops at the first sample with x > 0, so points[index − 1], the last sample at or
            // left of the edge, starts the first step. If no sample is on screen, or there is only
            // one, index ends at points.Count.
            int index = 1;
            for (; index < points.Count; ++index) {
                if (adj_width * ((float)points[index].Time - offset) > 0) {
                    break;
                }
            }

            // Runs one step past the last sample. There, s2 is a synthetic sample with the last
            // value, 100 time units beyond the right edge, so the final level runs off screen.
            for (; index <= points.Count; ++index) {
                var s1 = points[index - 1];
                var s2 = index < points.Count ? points[index] : new Sample(act_width / adj_width + offset + 100, s1.Value, SampleType.None);

                Vector2 v1 = new Vector2(adj_width * ((float)s1.Time - offset), adj_height * (float)s1.Value);
                Vector2 v2 = new Vector2(adj_width * ((float)s2.Time - offset), adj_height * (float)s2.Value);
                // v3 is the step's corner: the next sample's time at the current level.
                Vector2 v3 = new Vector2(v2.X, v1.Y);

                // Stops once a step starts beyond the widened right edge.
                if (v1.X > act_width) {
                    drawnToEnd = false;
                    break;
                }

                // multi makes the riser quad (p3, p7, p8, p4) overhang both levels by w in the
                // direction of travel. A rise spans y1 − w to y2 + w; a fall spans y1 + w to y2 −
                // w.
                int multi = v1.Y > v2.Y ? -1 : 1;
                float fw = w * multi;

                Vector2 p1 = new Vector2(v1.X - w, v1.Y + fw);
                Vector2 p2 = new Vector2(v1.X - w, v1.Y - fw);
                Vector2 p3 = new Vector2(v2.X - w, v2.Y + fw);
                Vector2 p4 = new Vector2(v2.X + w, v2.Y + fw);
                Vector2 p7 = new Vector2(v3.X - w, v3.Y + fw); // next position
                Vector2 p8 = new Vector2(v3.X + w, v3.Y - fw); // next position

                DrawingVertexBufferExtensions.AddRectangle(buffer, p1, p7, p8, p2, color);
                DrawingVertexBufferExtensions.AddRectangle(buffer, p3, p7, p8, p4, color);
            }
        }

        /// <summary>
        /// Draws one stimulation channel as textured steps in lane number of count equal lanes
        /// stacked from y = 0. Each step runs from a sample's time to the next sample's time at the
        /// first sample's value; the last step ends at maxX, and a value-0 sample there gives the
        /// closing riser. Outlines go to outlineBuffer. Full-height background bands go to bgBuffer
        /// only when index is 0.
        /// </summary>
        public static void DrawStim(GraphBaseControl graph, IVertexBuffer<ColoredVertex> bgBuffer, IVertexBuffer<TexturedVertex> buffer, IVertexBuffer<ColoredVertex> outlineBuffer, IList<Sample> points,
            int number, int count, double maxX, int index, int color, double currentOffset, ref bool drawnToEnd) {
            if (points == null || points.Count == 0) return;
            float actWidth = (float)graph.ActualWidth;
            float actHeight = (float)graph.ActualHeight;
            float adjWidth = (float)(actWidth / graph.ScaleX);
            float offset = (float)currentOffset;

            float topPadding = (float)Constants.GraphsTopPadding;
            // With actHeight 420, a top padding of 20 and count 4, each lane is 100 high and lane
            // 2 starts at y = 200. A value equal to GraphsMaxStim fills the lane.
            var stimLaserHeight = (actHeight - topPadding) / count;

            float stimMax = (float)Constants.GraphsMaxStim;
            float adjHeight = stimLaserHeight / stimMax;
            float y = number * stimLaserHeight;

            // time · adjWidth · adjWidthScaled gives back the sample time, and the value height is
            // divided by adjWidth. So the texture is scaled equally on both axes in time units and
            // stays attached to the samples while scrolling.
            float adjWidthScaled = 1.0f / adjWidth;

            // Border parameters
            float borderWidth = 2; // px width of the border line
            var bw = borderWidth / 2;

            float prevValue = 0;

            // Compares raw times with currentOffset rather than graph.Offset, starting from the
            // last sample at or before it. If no sample is later, only the synthetic final step is
            // drawn.
            int firstIndex = 1;
            for (; firstIndex < points.Count; ++firstIndex) {
                if (points[firstIndex].Time > offset) {
                    break;
                }
            }

            for (int i = firstIndex; i <= points.Count; ++i) {
                var s1 = points[i - 1];
                var s2 = i < points.Count ? points[i] : new Sample(maxX, 0, SampleType.None);

                // Padding samples draw nothing and leave prevValue unchanged.
                if (s1.Type.HasFlag(SampleType.IsBackgroundPadding))
                    continue;

                float v1 = (float)s1.Value * adjHeight;
                float v2 = (float)s2.Value * adjHeight;
                float x1 = adjWidth * ((float)s1.Time - offset);
                float x2 = adjWidth * ((float)s2.Time - offset);
                float w = x2 - x1;

                // Stops once a step's left border lies past the right edge.
                if (x1 - bw > actWidth) {
                    drawnToEnd = false;
                    break;
                }

                float time1 = (float)s1.Time * adjWidth * adjWidthScaled;
                float time2 = (float)s2.Time * adjWidth * adjWidthScaled;
                float value0 = (float)v1 * adjWidthScaled;
                DrawingVertexBufferExtensions.AddRectangle(buffer, x1, y, w, v1, time1, value0, time2 - time1, -value0);

                // The fixed-colour background band spans the full height plus 1 above and below;
                // it is drawn for one channel only.
                if (index == 0)
                    DrawingVertexBufferExtensions.AddRectangle(bgBuffer, x1, -1, w, actHeight + 2, 0x446B906D);

                // Border: vertical left + top/bottom extension
                if (prevValue == 0)
                    DrawingVertexBufferExtensions.AddRectangle(outlineBuffer, x1 - bw, y - bw, borderWidth, v1 + borderWidth, color);
                // The bottom and top edges span the step plus the border width. The riser at x2
                // joins v1 to v2, so the left edge above is needed only after a zero value,
                // including the first drawn step.
                DrawingVertexBufferExtensions.AddRectangle(outlineBuffer, x1 - bw, y - bw, w + borderWidth, borderWidth, color);
                DrawingVertexBufferExtensions.AddRectangle(outlineBuffer, x1 - bw, y + v1 - bw, w + borderWidth, borderWidth, color);
                DrawingVertexBufferExtensions.AddRectangle(outlineBuffer, x2 - bw, y + Math.Min(v1, v2) - bw, borderWidth, Math.Abs(v1 - v2) + borderWidth, color);

                // Stores the scaled height, so the zero test compares pixel heights.
                prevValue = v2;
            }
        }

        /// <summary>
        /// For each saved marker, drawn only when ShowMarkers is set, adds a full-height band
        /// between its start and end seconds. It also adds 2-wide boundary lines reaching 1 past
        /// both edges, and a header strip of height GraphsMarkerHeight ending at actHeight when
        /// MarkerHeaders is set. RestPeriod uses the marker colours and any other type uses the
        /// artifact colours. The marker currently being drawn is then added the same way.
        /// </summary>
        public static void DrawMarkers(GraphBaseControl graph, IVertexBuffer<ColoredVertex> buffer, IList<GraphMarker> markers, double markerStart, double markerEnd, GraphMarkerType markerType) {
            float actWidth = (float)graph.ActualWidth;
            float actHeight = (float)graph.ActualHeight;
            float adjWidth = (float)(actWidth / graph.ScaleX);
            float adjHeight = (float)(actHeight / graph.ScaleY);
            float offset = (float)graph.Offset;

            bool markerHeaders = graph.MarkerHeaders;

            float lineWidth = 2;
            float markerMarkerHeight = (float)Constants.GraphsMarkerHeight;
            float posY = actHeight - markerMarkerHeight;

            // Draw saved markers
            if (graph.ShowMarkers && markers != null) {
                foreach (var marker in markers) {
                    float x1 = ((float)marker.StartTime.TotalSeconds - offset) * adjWidth;
                    float x2 = ((float)marker.EndTime.TotalSeconds - offset) * adjWidth;

                    int color = marker.Type == GraphMarkerType.RestPeriod ? GraphBaseControl.markerFg : GraphBaseControl.artifactFg;
                    var transparentColor = marker.Type == GraphMarkerType.RestPeriod ? GraphBaseControl.markerBg : GraphBaseControl.artifactBg;

                    // Draw color bar in header area (if enabled)
                    if (markerHeaders)
                        DrawingVertexBufferExtensions.AddRectangle(buffer, x1, posY, x2 - x1, markerMarkerHeight + 1, color);

                    // Draw full height background
                    DrawingVertexBufferExtensions.AddRectangle(buffer, x1, 0, x2 - x1, actHeight + 1, transparentColor);

                    // Draw left boundary line
                    DrawingVertexBufferExtensions.AddRectangle(buffer, x1 - lineWidth / 2f, -1, lineWidth, actHeight + 2, color);

                    // Draw right boundary line
                    DrawingVertexBufferExtensions.AddRectangle(buffer, x2 - lineWidth / 2f, -1, lineWidth, actHeight + 2, color);
                }
            }

            // Draw current marker being drawn (if any)
            if (markerStart >= 0 && markerEnd >= 0) {
                // Ensure start < end for display
                double currentStart = Math.Min(markerStart, markerEnd);
                // A negative start or end means no marker is in progress. Swapping start and end
                // keeps x2 − x1 positive when the marker is dragged right to left.
                double currentEnd = Math.Max(markerStart, markerEnd);

                // Skip if this marker already exists in the saved markers list
                bool isSaved = markers != null && markers.Any(m =>
                    Math.Abs(m.StartTime.TotalSeconds - currentStart) < 0.001 &&
                    Math.Abs(m.EndTime.TotalSeconds - currentEnd) < 0.001);

                // A saved marker matching within 0.001 s is not drawn twice. This test ignores
                // ShowMarkers, so while markers are hidden a matching in-progress marker stays
                // hidden too.
                if (!isSaved) {
                    float x1 = (float)((currentStart - offset) * adjWidth);
                    float x2 = (float)((currentEnd - offset) * adjWidth);
                    float w = x2 - x1;

                    int color = markerType == GraphMarkerType.RestPeriod ? GraphBaseControl.markerFg : GraphBaseControl.artifactFg;
                    var transparentColor = markerType == GraphMarkerType.RestPeriod ? GraphBaseControl.markerBg : GraphBaseControl.artifactBg;

                    if (markerHeaders)
                        DrawingVertexBufferExtensions.AddRectangle(buffer, x1, posY, w, markerMarkerHeight + 1, color);

                    DrawingVertexBufferExtensions.AddRectangle(buffer, x1, 0, w, actHeight + 1, transparentColor);
                    DrawingVertexBufferExtensions.AddRectangle(buffer, x1 - lineWidth / 2f, -1, lineWidth, actHeight + 2, color);
                    DrawingVertexBufferExtensions.AddRectangle(buffer, x2 - lineWidth / 2f, -1, lineWidth, actHeight + 2, color);
                }
            }
        }

        /// <summary>
        /// Any flag in RegaFlagsMask wins over Rest, so a sample flagged Rest plus a Rega flag gets
        /// rega. Samples with neither get work.
        /// </summary>
        public static int GetColor(SampleType flags, int rega, int work, int rest) {
            if ((flags & SampleType.RegaFlagsMask) != SampleType.None) return rega;
            return flags.HasFlag(SampleType.Rest) ? rest : work;
        }
    }
}
