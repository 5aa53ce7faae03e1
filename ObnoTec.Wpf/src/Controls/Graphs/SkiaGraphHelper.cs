/*
 * Turns series of time/value samples into SkiaSharp drawing for a graph control: lines, filled
 * areas, stepped thresholds, stimulation lanes, markers and text labels. Every method reads the
 * control's size, scales and offset on each call and maps a sample with x = (time - offset) *
 * ActualWidth / ScaleX, and most also use y = ActualHeight - value * ActualHeight / ScaleY.
 * Geometry methods only append shapes to the buffers or segment lists the caller passes in, and
 * text methods draw straight onto an SKCanvas. Several methods share a ref drawnToEnd flag that
 * they only ever clear, when drawing stops before the series' last sample, so the caller must set
 * it to true first. Hover highlighting compares each emitted GraphPoint with the control's
 * HoverPoint.
 */
using ObnoTec.Localization;
using ObnoTec.Models;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.Controls.Graphs {
    /// <summary>
    /// Holds no fields, so all state between calls lives in the graph control and in the buffers or
    /// lists the caller supplies.
    /// </summary>
    internal static class SkiaGraphHelper {
        /// <summary>
        /// Builds retained SKPath geometry instead of triangles: consecutive segments of the same
        /// color are merged into one stroke path and one fill polygon, and a run is closed whenever
        /// the color changes or a gap sample is met. Paths handed to strokeSegments and
        /// fillSegments belong to those lists afterwards, and a stroke path that ends up unused is
        /// disposed here.
        /// </summary>
        public static void BuildLineGeometry(
            GraphBaseControl graph,
            IList<Sample> points,
            SKColor workColor,
            SKColor restColor,
            SKColor regaColor,
            float thickness,
            bool filled,
            bool dots,
            ref bool drawnToEnd,
            List<GraphPoint> graphPoints,
            List<SkiaFillSegment> fillSegments,
            List<SkiaStrokeSegment> strokeSegments,
            SkiaPathBuffer dotBuffer,
            double currentOffset,
            bool skipRangeOptimization = false) {

            if (points == null || points.Count == 0) {
                return;
            }

            // timeWidth is pixels per time unit and valueHeight pixels per value unit; for example
            // width 800 and ScaleX 10 give 80 px per unit, so time 12.5 at offset 10 lands at x =
            // 200, and height 400 with ScaleY 100 puts value 25 at y = 400 - 100 = 300, since
            // Skia's y grows downward.
            float width = (float)graph.ActualWidth;
            float height = (float)graph.ActualHeight;
            float timeWidth = (float)(width / graph.ScaleX);
            float valueHeight = (float)(height / graph.ScaleY);
            float offset = (float)currentOffset;

            int startIndex;
            int lastIndex;

            // With the flag set every sample is visited and the right-edge cut-off below is also
            // disabled, so the geometry covers the whole series whatever the current viewport is.
            if (skipRangeOptimization) {
                startIndex = 0;
                lastIndex = points.Count - 1;
            } else {
                // The two indices bound the loop; because the loop starts at startIndex + 1 and
                // reads points[i - 1], nothing is drawn when both indices are equal.
                startIndex = SampleHelper.FindFirst(timeWidth, offset, thickness, points);
                lastIndex = SampleHelper.FindLast(width, timeWidth, offset, thickness, points);
            }

            // Check if we drew to the end of the graph
            if (lastIndex != points.Count - 1) {
                // Only cleared here, never set to true, so several series can share one flag and
                // it stays true only if all of them reached their last sample.
                drawnToEnd = false;
            }

            // Current active segments
            List<SKPoint> currentFillPoints = null;
            // These four locals are the open fill run and stroke run; the local functions
            // FinishFillGeometry and FinishStrokeGeometry read them, emit them and reset them to
            // null.
            SKColor currentFillColor = SKColors.Transparent;

            SKPath currentStrokePath = null;
            SKColor currentStrokeColor = SKColors.Transparent;

            // Iterate for each line segment
            for (int i = startIndex + 1; i <= lastIndex; i++) {
                // Each pass handles the segment from points[i - 1] to points[i], so a series of N
                // visible samples yields N - 1 segments.
                var point = points[i - 1];
                var nextPoint = points[i];

                // Gap
                if ((point.Type & SampleType.Gap) == SampleType.Gap) {
                    // A gap flag on the segment's start point drops the segment and closes both
                    // runs, so the line breaks here instead of bridging over the gap.
                    FinishFillGeometry();
                    FinishStrokeGeometry();
                    continue;
                }

                float x = (float)point.Time;
                float nextX = (float)nextPoint.Time;
                float y = (float)point.Value;
                float nextY = (float)nextPoint.Value;

                // Both ends use the same mapping; subtracting y from height flips the value axis
                // so larger values sit higher on screen.
                SKPoint p1 = new SKPoint(timeWidth * (x - offset), height - valueHeight * y);
                SKPoint p2 = new SKPoint(timeWidth * (nextX - offset), height - valueHeight * nextY);

                // Stopping early leaves later samples out, but the trailing Finish calls after the
                // loop still emit whatever run is open.
                if (p1.X > width && !skipRangeOptimization) {
                    drawnToEnd = false;
                    break;
                }

                // The segment takes the color of its start sample, so a color change at sample k
                // first shows on the segment that starts at k.
                SKColor color = GetColor(point.Type, regaColor, workColor, restColor);

                // Fill buffer
                if (filled && fillSegments != null) {
                    // The fill keeps the line's RGB with alpha 100 of 255; comparing the fill
                    // color rather than the line color still breaks the run on every line color
                    // change because only the alpha is fixed.
                    SKColor fillColor = new SKColor(color.Red, color.Green, color.Blue, 100);
                    if (currentFillPoints == null || currentFillColor != fillColor) {
                        FinishFillGeometry();
                        currentFillColor = fillColor;
                        currentFillPoints = new List<SKPoint> { p1 };
                    } else {
                        // Add point to current fill buffer unless it repeats the last one
                        if (currentFillPoints.Count == 0) {
                            currentFillPoints.Add(p1);
                        } else {
                            // Neighbouring segments share an endpoint, so p1 normally equals the
                            // previous p2 and is skipped to avoid repeated vertices; the test is
                            // exact float equality.
                            SKPoint lastP = currentFillPoints[currentFillPoints.Count - 1];
                            if (!lastP.Equals(p1)) {
                                currentFillPoints.Add(p1);
                            }
                        }
                    }
                    // p2 is always appended, so the list is the run's top polyline in
                    // left-to-right order, which FinishFillGeometry closes down to the bottom
                    // edge.
                    currentFillPoints.Add(p2);
                }

                // Stroke buffer
                if (strokeSegments != null) {
                    // A new path starting with MoveTo is opened only on the first segment or a
                    // color change; otherwise LineTo continues from the previous p2, which is the
                    // same point as this p1.
                    if (currentStrokePath == null || currentStrokeColor != color) {
                        FinishStrokeGeometry();
                        currentStrokeColor = color;
                        currentStrokePath = new SKPath();
                        currentStrokePath.MoveTo(p1);
                    }
                    currentStrokePath.LineTo(p2);
                }

                if (dots && dotBuffer != null) {
                    // NonOffsetX is the pixel position without the offset subtracted, so it stays
                    // fixed while the view scrolls, unlike X.
                    GraphPoint graphPoint = new GraphPoint {
                        X = p1.X,
                        Y = p1.Y,
                        Value = y,
                        NonOffsetX = x * timeWidth
                    };

                    // Points and dots are only produced when the control has hover dots on and a
                    // list was given, so a null graphPoints suppresses dots here.
                    if (graphPoints != null && graph.EnableHoverDots) {
                        graphPoints.Add(graphPoint);

                        bool hovered = false;
                        // A dot counts as hovered when X and Y match within 0.01 px and the value
                        // matches to within double.Epsilon; a hovered dot gets size 10 instead of
                        // 6.
                        if (graph.HoverPoint is GraphPoint hp) {
                            double epsilon = 0.01;
                            if (Math.Abs(graphPoint.X - hp.X) < epsilon &&
                                Math.Abs(graphPoint.Y - hp.Y) < epsilon &&
                                Math.Abs(graphPoint.Value - hp.Value) < double.Epsilon) {
                                hovered = true;
                            }
                        }

                        if (graph.EnableHoverDots && dotBuffer != null) {
                            dotBuffer.AddPoint(p1, color, hovered ? 10 : 6);
                        }
                    }
                }

                // Closing the runs when the next sample is a gap keeps this segment's end from
                // being joined to whatever follows the gap; the next pass then skips the gap
                // sample itself.
                if ((nextPoint.Type & SampleType.Gap) == SampleType.Gap) {
                    FinishFillGeometry();
                    FinishStrokeGeometry();
                }
            }

            // Emits the runs still open after the last visible segment or after the early break.
            FinishFillGeometry();
            FinishStrokeGeometry();

            // Closes the polyline down to the bottom edge: for points (100,300) and (180,250) with
            // height 400 the path runs (100,300) → (180,250) → (180,400) → (100,400) and back.
            // Runs with fewer than two points are dropped without adding a segment.
            void FinishFillGeometry() {
                if (currentFillPoints != null && currentFillPoints.Count >= 2 && fillSegments != null) {
                    var path = new SKPath { FillType = SKPathFillType.Winding };
                    path.MoveTo(currentFillPoints[0]);
                    for (int i = 1; i < currentFillPoints.Count; i++) path.LineTo(currentFillPoints[i]);

                    var lastPt = currentFillPoints[currentFillPoints.Count - 1];
                    path.LineTo(lastPt.X, height);
                    path.LineTo(currentFillPoints[0].X, height);
                    path.Close();
                    fillSegments.Add(new SkiaFillSegment(path, currentFillColor));
                    currentFillPoints = null;
                } else {
                    currentFillPoints = null;
                }
            }

            // An open path goes to strokeSegments when it has content; an empty path, or any path
            // when no list was given, is disposed so it is not left behind unreferenced.
            void FinishStrokeGeometry() {
                if (currentStrokePath != null && strokeSegments != null) {
                    if (!currentStrokePath.IsEmpty) {
                        strokeSegments.Add(new SkiaStrokeSegment(currentStrokePath, currentStrokeColor, thickness));
                    } else {
                        currentStrokePath.Dispose();
                    }
                    currentStrokePath = null;
                } else if (currentStrokePath != null) {
                    currentStrokePath.Dispose();
                    currentStrokePath = null;
                }
            }
        }

        /// <summary>
        /// Immediate-mode counterpart of BuildLineGeometry: each segment becomes a quad of two
        /// triangles offset perpendicular to the segment by half the thickness, with an optional
        /// translucent trapezoid down to the bottom edge. Lines thicker than 10 px get round caps
        /// from triangle fans, and thinner lines get a wedge triangle at each joint. It uses
        /// graph.Offset instead of a passed offset, needs fillBuffer when filled is set and needs
        /// graphPoints when dots is set.
        /// </summary>
        public static void DrawLine(
            GraphBaseControl graph,
            SkiaPathBuffer lineBuffer,
            SkiaPathBuffer fillBuffer,
            IList<Sample> points,
            SKColor workColor,
            SKColor restColor,
            SKColor regaColor,
            float thickness,
            bool filled,
            bool addWorkRest,
            bool dots,
            ref bool drawnToEnd,
            List<GraphPoint> graphPoints) {

            if (points == null || points.Count == 0) {
                return;
            }

            // Line
            float h = (float)(thickness * 0.5f);

            // p3 and p4 carry the previous segment's end corners, and prevAngle its run/rise
            // ratio, for the joint triangle of the next segment.
            SKPoint p3 = new SKPoint();
            SKPoint p4 = new SKPoint();
            float prevAngle = 0f;
            // Same pixel mapping as BuildLineGeometry, with the offset taken from the control.
            float width = (float)graph.ActualWidth;
            float height = (float)graph.ActualHeight;
            float timeWidth = (float)(width / graph.ScaleX);
            float offset = (float)graph.Offset;
            float valueHeight = (float)(height / graph.ScaleY);

            // Get first/last visible samples
            int startIndex = SampleHelper.FindFirst(timeWidth, offset, thickness, points);
            int lastIndex = SampleHelper.FindLast(width, timeWidth, offset, thickness, points);
            // hadGap is true when the previous pass produced a segment whose corners sit in p3 and
            // p4; only the joint branch reads it, and that branch also requires i > startIndex +
            // 1, so this initial value does not add a joint to the first visible segment.
            bool hadGap = startIndex > 0 && !points[startIndex - 1].Type.HasFlag(SampleType.Gap);

            GraphPoint? hoverPoint = graph.HoverPoint;

            // Check if we drew to the end of the graph
            if (lastIndex != points.Count - 1) {
                // Cleared only, as in the other methods, so the caller sets it to true beforehand.
                drawnToEnd = false;
            }

            // Iterate for each line segment
            for (int i = startIndex + 1; i <= lastIndex; i++) {
                var point = points[i - 1];
                var nextPoint = points[i];
                 
                float x = (float)point.Time;
                float nextX = (float)nextPoint.Time;

                float y = (float)point.Value;
                float nextY = (float)nextPoint.Value;

                SampleType pointType = point.Type;
                SampleType nextPointType = nextPoint.Type;

                // Gap
                if ((pointType & SampleType.Gap) == SampleType.Gap) {
                    // Resetting the carried corners and clearing hadGap means the first segment
                    // after a gap gets no joint triangle built from stale corners.
                    p3 = new SKPoint();
                    p4 = new SKPoint();
                    prevAngle = 0f;
                    hadGap = false;
                    continue;
                }

                // Line color
                SKColor color = GetColor(pointType, regaColor, workColor, restColor);

                // Current line points
                SKPoint p1 = new SKPoint(timeWidth * (x - offset), height - valueHeight * y);
                SKPoint p2 = new SKPoint(timeWidth * (nextX - offset), height - valueHeight * nextY);

                // The fill is a trapezoid between the segment and the bottom edge: p7 and p8 drop
                // the ends to y = height, and the two triangles (p5, p8, p7) and (p6, p8, p5)
                // together cover it.
                if (filled) {
                    // Line area BG points
                    SKPoint p5 = new SKPoint(p1.X, p1.Y);
                    SKPoint p6 = new SKPoint(p2.X, p2.Y);
                    SKPoint p7 = new SKPoint(p1.X, height);
                    SKPoint p8 = new SKPoint(p2.X, height);

                    SKColor color2 = new SKColor(color.Red, color.Green, color.Blue, 100);

                    fillBuffer.AddTriangle(p5, p8, p7, color2);
                    fillBuffer.AddTriangle(p6, p8, p5, color2);
                }

                // Line rotate
                float cx = p2.X - p1.X;
                // cx and cy are the segment's direction; rotating it by 90° and scaling by h =
                // thickness / 2 gives the offset to the quad's long edges.
                float cy = p2.Y - p1.Y;

                float dist = (float)Math.Sqrt(cx * cx + cy * cy);

                // For p1 (0,0), p2 (30,40) and thickness 4: dist 50, h 2, so nx = -40/50*2 = -1.6
                // and ny = 30/50*2 = 1.2, putting p9 at (-1.6, 1.2) and p10 at (1.6, -1.2).
                float nx = -cy / dist * h;
                float ny = cx / dist * h;

                // p9/p10 flank the start and p11/p12 the end; the two triangles below split this
                // quad along the p9–p12 diagonal.
                SKPoint p9 = new SKPoint(p1.X + nx, p1.Y + ny);
                SKPoint p10 = new SKPoint(p1.X - nx, p1.Y - ny);
                SKPoint p11 = new SKPoint(p2.X + nx, p2.Y + ny);
                SKPoint p12 = new SKPoint(p2.X - nx, p2.Y - ny);

                // The run/rise ratio of this segment, compared with the previous segment's ratio
                // to pick which side of the joint is left open.
                float angle = cx / cy;

                // Draw line
                lineBuffer.AddTriangle(p9, p11, p12, color);
                lineBuffer.AddTriangle(p9, p12, p10, color);

                // Thick lines get a full disc at every start point, which also covers the joint,
                // so the wedge branch below is used only for thinner lines.
                if (thickness > 10) {
                    // Draw round endings if thickness is enough
                    SKColor rectColor = GetColor(nextPointType, regaColor, workColor, restColor);

                    // The fan uses thickness / 2 triangles clamped to 10..64: thickness 12 gives
                    // 10, 40 gives 20 and 200 gives 64; step is the angle each triangle spans.
                    int triCount = (int)Math.Min(Math.Max(thickness / 2, 10f), 64);
                    double step = Math.PI * 2 / triCount;

                    for (int j = 0; j < triCount; j++) {
                        // Sin drives x and Cos drives y on a circle of radius h, and each triangle
                        // joins two neighbouring rim points to the centre p1.
                        var up = new SKPoint(p1.X + (float)Math.Sin(j * step) * h, p1.Y + (float)Math.Cos(j * step) * h);
                        var down = new SKPoint(p1.X + (float)Math.Sin((j + 1) * step) * h, p1.Y + (float)Math.Cos((j + 1) * step) * h);

                        lineBuffer.AddTriangle(up, down, p1, color);
                    }

                    // The end disc is added only when this segment ends at the series' last
                    // sample, not at the last visible one, and uses the color of that final
                    // sample.
                    if (i == points.Count - 1) {
                        for (int j = 0; j < triCount; j++) {
                            var up = new SKPoint(p2.X + (float)Math.Sin(j * step) * h, p2.Y + (float)Math.Cos(j * step) * h);
                            var down = new SKPoint(p2.X + (float)Math.Sin((j + 1) * step) * h, p2.Y + (float)Math.Cos((j + 1) * step) * h);

                            lineBuffer.AddTriangle(up, down, p2, rectColor);
                        }
                    }
                } else if (hadGap && i > startIndex + 1) {
                    // When we have a gap, add a triangle to close it
                    bool p3la1 = prevAngle > 0 && angle < 0;
                    // The three flags split sign changes of the ratio: + to - uses the wedge p3,
                    // p9 around p1; - to + uses p10, p4; no sign change uses p3/p9 only when the
                    // ratio grew. For example prevAngle 0.5 and angle 2 select p3/p9, while
                    // prevAngle -1 and angle 1 select p10/p4.
                    bool p3la2 = prevAngle < 0 && angle > 0;
                    bool p3la3 = !p3la1 && !p3la2;

                    if ((prevAngle < angle && p3la3) || p3la1) {
                        lineBuffer.AddTriangle(p3, p9, p1, color);
                    } else {
                        lineBuffer.AddTriangle(p10, p4, p1, color);
                    }
                }

                if (dots) {
                    GraphPoint graphPoint = new GraphPoint {
                        X = p1.X,
                        Y = p1.Y,
                        Value = y,
                        NonOffsetX = x * timeWidth
                    };

                    // Called without a null check, so graphPoints must be non-null whenever dots
                    // is set.
                    graphPoints.Add(graphPoint);

                    bool hovered = false;
                    if (hoverPoint.HasValue) {
                        GraphPoint hp = hoverPoint.Value;
                        // Here the hover match uses exact equality on X, Y and value, unlike the
                        // tolerance in BuildLineGeometry.
                        if (graphPoint.X == hp.X && graphPoint.Y == hp.Y && graphPoint.Value == hp.Value) hovered = true;
                    }

                    // Dots go into the line buffer with size 10 when hovered and 6 otherwise,
                    // whatever the control's hover-dot setting.
                    lineBuffer.AddPoint(p1, color, hovered ? 10 : 6);
                }

                // Saves this segment's end corners and ratio so the next pass can fill its joint
                // wedge.
                p3 = p11;
                p4 = p12;
                prevAngle = angle;
                hadGap = true;
            }
        }

        /// <summary>
        /// Draws a band of constant vertical thickness in a single color, segment by segment over
        /// the visible range, skipping segments that start at a gap; it has no fill, no caps, no
        /// joints and no dots.
        /// </summary>
        public static void DrawRange(
            GraphBaseControl graph,
            SkiaPathBuffer buffer,
            IList<Sample> points,
            SKColor lineColor,
            float thickness,
            ref bool drawnToEnd) {

            if (points == null || points.Count == 0) return;

            // Line
            float h = (float)(thickness * 0.5f);

            SKPoint p3 = new SKPoint();
            SKPoint p4 = new SKPoint();
            float width = (float)graph.ActualWidth;
            float height = (float)graph.ActualHeight;
            float timeWidth = (float)(width / graph.ScaleX);
            float offset = (float)graph.Offset;
            float valueHeight = (float)(height / graph.ScaleY);

            // Get first/last visible samples
            int startIndex = SampleHelper.FindFirst(timeWidth, offset, thickness, points);
            int lastIndex = SampleHelper.FindLast(width, timeWidth, offset, thickness, points);
            // Visible range and drawnToEnd are handled as in DrawLine, including taking the offset
            // from the control.
            bool hadGap = startIndex > 0 && !points[startIndex - 1].Type.HasFlag(SampleType.Gap);

            // Check if we drew to the end of the graph
            if (lastIndex != points.Count - 1) {
                drawnToEnd = false;
            }

            // Iterate for each line segment
            for (int i = startIndex + 1; i <= lastIndex; i++) {
                var point = points[i - 1];
                var nextPoint = points[i];

                float x = (float)point.Time;
                float nextX = (float)nextPoint.Time;

                float y = (float)point.Value;
                float nextY = (float)nextPoint.Value;

                SampleType pointType = point.Type;

                // Gap
                if ((pointType & SampleType.Gap) == SampleType.Gap) {
                    p3 = new SKPoint();
                    p4 = new SKPoint();
                    hadGap = false;
                    continue;
                }

                // Current line points
                SKPoint p1 = new SKPoint(timeWidth * (x - offset), height - valueHeight * y);
                SKPoint p2 = new SKPoint(timeWidth * (nextX - offset), height - valueHeight * nextY);

                // Line rotate
                SKPoint cd = new SKPoint(0, h);

                // The offset is purely vertical, so the band's vertical extent is always the full
                // thickness: thickness 6 puts p9 at p1 + (0,3) and p10 at p1 - (0,3), whatever the
                // slope.
                SKPoint p9 = new SKPoint(p1.X + cd.X, p1.Y + cd.Y);
                SKPoint p10 = new SKPoint(p1.X - cd.X, p1.Y - cd.Y);
                SKPoint p11 = new SKPoint(p2.X + cd.X, p2.Y + cd.Y);
                SKPoint p12 = new SKPoint(p2.X - cd.X, p2.Y - cd.Y);

                // Draw line
                buffer.AddTriangle(p9, p11, p12, lineColor);
                buffer.AddTriangle(p9, p12, p10, lineColor);

                p3 = p11;
                p4 = p12;
                hadGap = true;
            }
        }

        /// <summary>
        /// Draws a thin black vertical line at the time of every sample in the list, from one pixel
        /// above y down to one pixel past the bottom edge. Samples are taken in list order, and the
        /// loop stops at the first one past the right edge, so the list must be in ascending time
        /// order.
        /// </summary>
        public static void DrawWorkRestLines(GraphBaseControl graph, SkiaPathBuffer buffer, IList<Sample> points, float y, ref bool drawnToEnd) {
            if (points == null || points.Count == 0) return;

            // Line width is half the pixels per time unit, capped at 2: width 800 with ScaleX 1000
            // gives 0.4 px, and with ScaleX 10 (40 px) it gives 2.
            float lw = (float)Math.Min(2d, 0.5 * graph.ActualWidth / graph.ScaleX);
            float lw2 = lw * 0.5f;
            // Widening the limit by lw keeps a line centred just past the right edge, whose left
            // half is still visible.
            float width = (float)graph.ActualWidth + lw;
            float height = (float)graph.ActualHeight;
            SKColor lineColor = SKColors.Black;

            float timeWidth = (float)(graph.ActualWidth / graph.ScaleX);
            float offset = (float)graph.Offset;

            // Iterate for each sample
            foreach (var point in points) {
                // Pixel x of the sample; this is the line's centre, which is why the rectangle
                // starts lw2 to its left.
                float thisWidth = ((float)point.Time - offset) * timeWidth;

                if (thisWidth > width) {
                    drawnToEnd = false;
                    break;
                }

                // Lines wholly left of the view, at or before -lw, are skipped rather than ending
                // the loop.
                if (thisWidth > -lw) {
                    // The rectangle starts at y - 1 with height height - y + 2, so it spans from
                    // just above y to one pixel below the bottom edge.
                    buffer.AddRectangle(thisWidth - lw2, y - 1, lw, height - y + 2, lineColor);
                }
            }
        }

        /// <summary>
        /// Draws a stepped line: each sample holds its value horizontally until the next sample's
        /// time, then steps vertically to the next value. Coordinates are built with values growing
        /// upward and flipped through f just before drawing. The last sample is extended past the
        /// right edge so the final level runs off screen.
        /// </summary>
        public static void DrawThreshold(
            GraphBaseControl graph,
            SkiaPathBuffer buffer,
            IList<Sample> points,
            SKColor color,
            float thickness,
            ref bool drawnToEnd,
            double currentOffset) {

            if (points == null || points.Count == 0) return;

            float lw = thickness * 0.5f;
            // lw is the half thickness; the right limit is widened by the full thickness so a step
            // just past the edge still draws.
            float width = (float)graph.ActualWidth + thickness;
            float height = (float)graph.ActualHeight;

            float timeWidth = (float)(graph.ActualWidth / graph.ScaleX);
            float valueHeight = (float)(height / graph.ScaleY);
            float offset = (float)currentOffset;

            // Iterate for each sample
            int i = 1;
            // Finds the first sample with a positive pixel x; drawing then starts from the sample
            // before it, the level in effect at the left edge. With a single sample the loop does
            // not run and i stays 1.
            for (; i < points.Count; i++) {
                var point = points[i];

                if (timeWidth * ((float)point.Time - offset) > 0) {
                    break;
                }
            }

            // The bound i <= Count adds one extra pass for the last sample, whose partner is the
            // synthetic sample below.
            for (; i <= points.Count; i++) {
                var point = points[i - 1];
                // The synthetic sample sits 100 time units beyond the right edge, (width /
                // timeWidth) + offset + 100, with the same value, so the final level is drawn flat
                // to the edge.
                var nextPoint = i < points.Count ? points[i] : new Sample((width / timeWidth) + offset + 100, point.Value, SampleType.Normal);

                // Unlike the line methods these y values are not flipped, so larger values have
                // larger y until f is applied.
                SKPoint p1 = new SKPoint(timeWidth * ((float)point.Time - offset), valueHeight * (float)point.Value);
                SKPoint p2 = new SKPoint(timeWidth * ((float)nextPoint.Time - offset), valueHeight * (float)nextPoint.Value);
                // p3 is the step's corner: next sample's x at this sample's level.
                SKPoint p3 = new SKPoint(p2.X, p1.Y);

                // End of drawable area
                if (p1.X > width) {
                    drawnToEnd = false;
                    break;
                }

                // direction is -1 when the level falls, and offsetThisY pushes the bar corners on
                // the side that makes the horizontal bar and the vertical bar meet at the corner.
                int direction = (p1.Y > p2.Y) ? -1 : 1;
                float offsetThisY = lw * direction;

                // p4a and p4b are the bar's left end lw before p1, one above and one below the
                // level.
                SKPoint p4a = new SKPoint(p1.X - lw, p1.Y + offsetThisY);
                SKPoint p4b = new SKPoint(p1.X - lw, p1.Y - offsetThisY);

                // p2valley and p2valley2 flank the next level at the step x; with p3valley and
                // p3valley2 they bound the vertical part of the step.
                SKPoint p2valley = new SKPoint(p2.X - lw, p2.Y + offsetThisY);
                SKPoint p2valley2 = new SKPoint(p2.X + lw, p2.Y + offsetThisY);

                SKPoint p3valley = new SKPoint(p3.X - lw, p3.Y + offsetThisY);
                SKPoint p3valley2 = new SKPoint(p3.X + lw, p3.Y - offsetThisY);

                // Flips y into screen space so value 0 sits on the bottom edge.
                SKPoint f(SKPoint p) => new SKPoint(p.X, height - p.Y);

                // First shape covers the horizontal run from p1 to the corner, second the vertical
                // step from the corner to the next level.
                buffer.AddRectangle(f(p4a), f(p3valley), f(p3valley2), f(p4b), color);
                buffer.AddRectangle(f(p2valley), f(p3valley), f(p3valley2), f(p2valley2), color);
            }
        }

        /// <summary>
        /// Draws one stimulation lane out of count stacked lanes sharing the height below the top
        /// padding: filled bars go to buffer, outlines to outlineBuffer, and for index 0 a
        /// full-height shade per segment to bgBuffer. Each sample's level holds until the next
        /// sample and is outlined with its baseline, top and vertical edges in 2 px lines.
        /// </summary>
        public static void DrawStim(
            GraphBaseControl graph,
            SkiaPathBuffer bgBuffer,
            SkiaPathBuffer buffer,
            SkiaPathBuffer outlineBuffer,
            IList<Sample> points,
            int number,
            int count,
            double maxX,
            int index,
            SKColor color,
            double currentOffset,
            ref bool drawnToEnd) {

            if (points == null || points.Count == 0) return;

            float width = (float)graph.ActualWidth;
            float height = (float)graph.ActualHeight;
            float timeWidth = (float)(width / graph.ScaleX);
            float offset = (float)currentOffset;

            float topPadding = (float)Constants.GraphsTopPadding;
            // Example: height 500, padding 20 and count 4 give lanes of 120 px; number 1 puts the
            // baseline at 500 - 120 = 380.
            float thisHeight = (height - topPadding) / count;
            float valueHeight = (float)Constants.GraphsMaxStim;
            float valueScale = thisHeight / valueHeight;

            // baseY is the bottom of this lane; bar heights are subtracted from it.
            float baseY = height - number * thisHeight;
            float lineWidth = 2f;
            float half = lineWidth / 2;

            float lastValue = 0;

            // Find the first sample that is visible
            int i = 1;
            // Compares raw times to the offset, not pixels, then starts from the sample before the
            // first one past it so the level at the left edge is drawn.
            for (; i < points.Count; i++) {
                if (points[i].Time > offset) {
                    break;
                }
            }

            while (i <= points.Count) {
                var point = points[i - 1];
                // The last sample is extended to maxX at value 0 so its final edge closes back to
                // the baseline.
                var nextPoint = i < points.Count ? points[i] : new Sample(maxX, 0, SampleType.Normal);

                // A gap sample draws nothing for its own segment, and lastValue is left as it was.
                if ((point.Type & SampleType.Gap) == SampleType.Gap) {
                    i++;
                    continue;
                }

                // Values are scaled so GraphsMaxStim fills the lane and then clamped to
                // 0..thisHeight; with a 120 px lane and a GraphsMaxStim of 60, value 30 maps to 60
                // px and value 90 to 180, clamped to 120.
                float v1 = (float)point.Value * valueScale;
                float v2 = (float)nextPoint.Value * valueScale;

                // Cap the height at thisHeight
                float h1 = Math.Max(0f, Math.Min(thisHeight, v1));
                float h2 = Math.Max(0f, Math.Min(thisHeight, v2));

                // Segment spans from this sample's x to the next sample's x, which can be past the
                // right edge.
                float startX = timeWidth * ((float)point.Time - offset);
                float endX = timeWidth * ((float)nextPoint.Time - offset);
                float samWidth = endX - startX;

                // Check if we drew to the end of the graph
                if (startX - half > width) {
                    drawnToEnd = false;
                    break;
                }

                // Draw simple rectangle part
                float y = baseY - h1;
                // The filled bar runs from the level down to the baseline and is skipped when the
                // level is 0.
                float hire = h1;
                if (hire > 0) {
                    buffer.AddRectangle(startX, y, samWidth, hire, color);
                }

                // Segment shadow bg
                if (index == 0) bgBuffer.AddRectangle(startX, -1, samWidth, height + 2, new SKColor(109, 144, 107, 68));

                // Vertical left
                if (lastValue == 0) {
                    // The left edge is drawn only when the previous clamped level was 0; otherwise
                    // the previous segment's right edge already covers this step.
                    outlineBuffer.AddRectangle(startX - half, baseY - h1 - half, lineWidth, h1 + lineWidth, color);
                }

                float cy = baseY - half;
                // Baseline and top lines are widened by one line width so they overlap the
                // vertical edges at both ends.
                outlineBuffer.AddRectangle(startX - half, cy, samWidth + lineWidth, lineWidth, color);

                float y2 = baseY - h1 - half;
                outlineBuffer.AddRectangle(startX - half, y2, samWidth + lineWidth, lineWidth, color);

                // The right edge spans between the current and next heights, at least one line
                // width tall: h1 40 and h2 10 give y3 = baseY - 41 and h3 = 32.
                float ws = Math.Max(h1, h2);
                float ss = Math.Min(h1, h2);

                float y3 = baseY - ws - half;
                float h3 = Math.Max(lineWidth, ws - ss + lineWidth);
                outlineBuffer.AddRectangle(endX - half, y3, lineWidth, h3, color);

                // Stores the next segment's clamped height so the left-edge test above knows where
                // the level rose from zero.
                lastValue = h2;
                i++;
            }
        }

        /// <summary>
        /// Draws each saved marker as a translucent full-height span with a 2 px border line at
        /// both ends and, when headers are on, a strip of header height in the border color at the
        /// top. A pending marker from markerStart/markerEnd is drawn the same way in markerType's
        /// colors, unless a saved marker already covers that range.
        /// </summary>
        public static void DrawMarkers(
            GraphBaseControl graph,
            SkiaPathBuffer buffer,
            IList<GraphMarker> markers,
            double markerStart,
            double markerEnd,
            GraphMarkerType markerType,
            double currentOffset) {

            float width = (float)graph.ActualWidth;
            float height = (float)graph.ActualHeight;
            float timeWidth = (float)(width / graph.ScaleX);
            float valueHeight = (float)(height / graph.ScaleY);
            float offset = (float)currentOffset;
            bool markerHeaders = graph.MarkerHeaders;
            float lineWidth = 2f;
            float markerHeight = (float)Constants.GraphsMarkerHeight;

            // Check for null markers before accessing
            if (graph.ShowMarkers && markers != null) {
                // Converts TimeSpan seconds to pixels: start 12 s at offset 10 with 80 px/s lands
                // at 160.
                double pixelsPerSecond = width / graph.ScaleX;
                double currentOffsetSeconds = currentOffset;

                foreach (var marker in markers) {
                    double x1 = (marker.StartTime.TotalSeconds - currentOffsetSeconds) * pixelsPerSecond;
                    double x2 = (marker.EndTime.TotalSeconds - currentOffsetSeconds) * pixelsPerSecond;

                    float fx1 = (float)x1;
                    float fx2 = (float)x2;
                    float RectWidth = fx2 - fx1;

                    // Highlight markers use the marker colors and every other type the artifact
                    // colors, both for border and fill.
                    SKColor borderColor = marker.Type == GraphMarkerType.Highlight ?
                        SkiaPathExtensions.ToSKColor(GraphBaseControl.markerFg) : // Orange
                        SkiaPathExtensions.ToSKColor(GraphBaseControl.artifactFg);  // Grey

                    SKColor fillColor = marker.Type == GraphMarkerType.Highlight ?
                        SkiaPathExtensions.ToSKColor(GraphBaseControl.markerBg) : // Faint Orange
                        SkiaPathExtensions.ToSKColor(GraphBaseControl.artifactBg);  // Faint Grey

                    // Fill Rectangles
                    if (markerHeaders) buffer.AddRectangle(fx1, 0, RectWidth, markerHeight + 1, borderColor);
                    buffer.AddRectangle(fx1, 0, RectWidth, height + 1, fillColor);

                    // Border Lines
                    buffer.AddRectangle(fx1 - lineWidth / 2, -1, lineWidth, height + 2, borderColor);
                    buffer.AddRectangle(fx2 - lineWidth / 2, -1, lineWidth, height + 2, borderColor);
                }
            }

            // Pending marker
            if (markerStart >= 0f && markerEnd >= 0f) {
                // Negative inputs mean no pending marker; taking min and max lets a range entered
                // right to left still have a positive width.
                double start = Math.Min(markerStart, markerEnd);
                double end = Math.Max(markerStart, markerEnd);

                // A saved marker with the same start and end within 0.001 s suppresses the pending
                // one so the span is not drawn twice.
                bool exists = markers != null && markers.Any(m =>
                    Math.Abs(m.StartTime.TotalSeconds - start) < 0.001 &&
                    Math.Abs(m.EndTime.TotalSeconds - end) < 0.001);

                if (!exists) {
                    double pixelsPerSecond = width / graph.ScaleX;
                    float fx1 = (float)((start - currentOffset) * pixelsPerSecond);
                    float fx2 = (float)((end - currentOffset) * pixelsPerSecond);
                    float pendingWidth = fx2 - fx1;

                    SKColor borderColor = markerType == GraphMarkerType.Highlight ?
                        SkiaPathExtensions.ToSKColor(GraphBaseControl.markerFg) :
                        SkiaPathExtensions.ToSKColor(GraphBaseControl.artifactFg);

                    SKColor fillColor = markerType == GraphMarkerType.Highlight ?
                        SkiaPathExtensions.ToSKColor(GraphBaseControl.markerBg) :
                        SkiaPathExtensions.ToSKColor(GraphBaseControl.artifactBg);

                    if (markerHeaders) buffer.AddRectangle(fx1, 0, pendingWidth, markerHeight + 1, borderColor);
                    buffer.AddRectangle(fx1, 0, pendingWidth, height + 1, fillColor);

                    buffer.AddRectangle(fx1 - lineWidth / 2, -1, lineWidth, height + 2, borderColor);
                    buffer.AddRectangle(fx2 - lineWidth / 2, -1, lineWidth, height + 2, borderColor);
                }
            }
        }

        /// <summary>
        /// Trough or Peak wins over everything, then Rest, and any other combination is work:
        /// Rest|Peak gives rega, Rest alone gives rest and Normal gives work.
        /// </summary>
        public static SKColor GetColor(SampleType flags, SKColor rega, SKColor work, SKColor rest) {
            if ((flags & (SampleType.Trough | SampleType.Peak)) != 0) return rega;
            return (flags & SampleType.Rest) == SampleType.Rest ? rest : work;
        }

        /// <summary>
        /// Labels marker samples along a row at y: each marker tries its full word, then its single
        /// letter, and is skipped when neither fits between the previous label's right edge and the
        /// next sample's label. Start, End and Finish markers replace both texts with their own
        /// word.
        /// </summary>
        public static void DrawWorkRestLabels(
            SKCanvas canvas,
            GraphBaseControl graph,
            IList<Sample> points,
            float y) {

            if (points == null || points.Count == 0) return;

            const string fontFamily = "Arial";
            float width = (float)graph.ActualWidth;
            float timeWidth = (float)(width / graph.ScaleX);
            float offset = (float)graph.Offset;

            // Each text falls back to the fixed English string when the translation lookup returns
            // null.
            string Work = Translate.String("Work") ?? "Work";
            string Rest = Translate.String("Rest") ?? "Rest";
            string W = Translate.String("WorkLetter") ?? "W";
            string R = Translate.String("RestLetter") ?? "R";
            string Start = Translate.String("Start") ?? "Start";
            string End = Translate.String("End") ?? "End";
            string EndF = Translate.String("EndFinish") ?? "Stop";

            using (var textPaint = new SKPaint {
                Color = SKColors.Black,
                TextSize = 12f,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName(fontFamily, SKFontStyle.Normal)
            }) {
                // Starting far left lets the first label pass the left-overlap test.
                float lastWidth = -1000f;
                for (int i = 0; i < points.Count; i++) {
                    var point = points[i];
                    // Only samples with the Marker flag get labels; all others are passed over,
                    // though they still count as the next sample below.
                    if (!point.Type.HasFlag(SampleType.Marker)) continue;

                    float thisWidth = ((float)point.Time - offset) * timeWidth;
                    // Markers more than 50 px outside the view are skipped.
                    if (thisWidth < -50 || thisWidth > width + 50) continue;

                    bool isWork = (point.Type & SampleType.Work) == SampleType.Work;
                    string mainStr = isWork ? Work : Rest;
                    string labelStr = isWork ? W : R;

                    // The override uses exact equality, so it applies only when no other flag is
                    // set alongside Marker and Start/End/Finish.
                    if (point.Type == (SampleType.Marker | SampleType.End)) mainStr = labelStr = End;
                    else if (point.Type == (SampleType.Marker | SampleType.Finish)) mainStr = labelStr = EndF;
                    else if (point.Type == (SampleType.Marker | SampleType.Start)) mainStr = labelStr = Start;

                    float mainStrWidth = textPaint.MeasureText(mainStr);
                    float labelStrWidth = textPaint.MeasureText(labelStr);

                    // Check overlap with next segment
                    float nextSegWidth = float.MaxValue;
                    // The limit is the left edge of the next sample's letter, W when it carries
                    // both Marker and Work and R otherwise, centred on its x; the last sample has
                    // no limit.
                    if (i < points.Count - 1) {
                        var nextPoint = points[i + 1];
                        string nextLabel = (nextPoint.Type & (SampleType.Marker | SampleType.Work)) == (SampleType.Marker | SampleType.Work) ? W : R;
                        float nextLabelWidth = textPaint.MeasureText(nextLabel);
                        nextSegWidth = ((float)nextPoint.Time - offset) * timeWidth - nextLabelWidth / 2;
                    }

                    // Example: at x 200 a 30 px word spans 185–215 and needs lastWidth < 185 and
                    // the next limit > 215; failing that an 8 px letter spanning 196–204 is tried.
                    if (lastWidth < thisWidth - mainStrWidth / 2 && nextSegWidth > thisWidth + mainStrWidth / 2) {
                        canvas.DrawText(mainStr, thisWidth - mainStrWidth / 2, y + textPaint.TextSize, textPaint);
                        lastWidth = thisWidth + mainStrWidth / 2;
                    } else if (lastWidth < thisWidth - labelStrWidth / 2 && nextSegWidth > thisWidth + labelStrWidth / 2) {
                        canvas.DrawText(labelStr, thisWidth - labelStrWidth / 2, y + textPaint.TextSize, textPaint);
                        lastWidth = thisWidth + labelStrWidth / 2;
                    }
                }
            }
        }

        /// <summary>
        /// For each non-null stim channel, adds up how long each nonzero value was held and, at
        /// every gap sample, prints the value held longest as an "mA" label ending 5 px before the
        /// gap. Label height rises with the channel's lane and the largest value seen since the
        /// last label.
        /// </summary>
        public static void DrawStimValues(SKCanvas canvas, GraphBaseControl graph) {
            float width = (float)graph.ActualWidth;
            float height = (float)graph.ActualHeight;
            float timeWidth = (float)(width / graph.ScaleX);
            float offset = (float)graph.Offset;

            var stims = new[] { graph.Stim1, graph.Stim2, graph.Stim3, graph.Stim4 };
            int count = 0;
            // count is the number of non-null channels, the same lane split DrawStim uses; i below
            // is the lane index among non-null channels only.
            foreach (var s in stims) if (s != null) count++;
            if (count == 0) return;

            double thisHeight = (height - Constants.GraphsTopPadding) / count;
            double i = 0;

            const string fontFamily = "Arial";
            using (var textPaint = new SKPaint {
                Color = SKColors.Black,
                TextSize = 14f,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName(fontFamily, SKFontStyle.Normal)
            }) {
                foreach (IList<Sample> points in stims) {
                    if (points == null) {
                        continue;
                    }

                    // Per channel, areas maps each held value to its total duration since the last
                    // label.
                    var areas = new Dictionary<double, double>();
                    double prevValue = 0;
                    double prevTime = 0;
                    float lastPixelX = -1000;
                    double maxFoundValue = 0;

                    for (int x = 0; x < points.Count; x++) {
                        var point = points[x];
                        double value = point.Value;
                        double time = point.Time;

                        // The time since the previous sample is credited to the previous value:
                        // samples (0,5), (2,8), (3,0), (4,gap) give 5 → 2 and 8 → 1, so 5 is
                        // printed.
                        if (prevValue != 0) {
                            if (areas.ContainsKey(prevValue)) areas[prevValue] += time - prevTime;
                            else areas.Add(prevValue, time - prevTime);
                        }

                        // Tracks the largest value since the last printed label, used for the
                        // label's height.
                        maxFoundValue = Math.Max(maxFoundValue, value);

                        if ((point.Type & SampleType.Gap) == SampleType.Gap) {
                            double bestValue = 0;
                            double bestArea = 0;
                            // Strictly greater keeps the first of two equal durations in
                            // dictionary enumeration order.
                            foreach (var kvp in areas) {
                                if (kvp.Value > bestArea) {
                                    bestValue = kvp.Key;
                                    bestArea = kvp.Value;
                                }
                            }

                            // When nothing nonzero was held nothing is printed and neither the map
                            // nor the maximum is reset, so they carry on into the next gap.
                            if (bestValue != 0) {
                                string valueStr = bestValue.ToString() + " mA";
                                float strWidth = textPaint.MeasureText(valueStr);
                                // x1 puts the label's right end 5 px before the gap. Height
                                // example: height 500, text 14, lane 120, lane index 1 and
                                // max/GraphsMaxStim 0.5 give 500 - 14 - 5 - 120 * 1.5 = 301, then
                                // clamped to 5..481.
                                float x1 = ((float)point.Time - offset) * timeWidth - strWidth - 5;
                                
                                // Proportional label height: higher values near top
                                double yPos = height - textPaint.TextSize - 5f - thisHeight * (i + (float)(maxFoundValue / Constants.GraphsMaxStim));
                                                // Clamp to stay within bounds
                                yPos = (float)Math.Max(5d, Math.Min(yPos, height - textPaint.TextSize - 5f));

                                // A label is drawn only if it starts right of the previous one and
                                // lies roughly in view; either way the per-block state is reset
                                // below.
                                if (lastPixelX < x1 && x1 > -strWidth && x1 < width + 50) {
                                    double drawY = yPos + textPaint.TextSize;
                                    canvas.DrawText(valueStr, x1, (float)drawY, textPaint);
                                    lastPixelX = x1 + strWidth;
                                }

                                maxFoundValue = 0;
                                areas.Clear();
                            }
                        }

                        // prevTime and prevValue advance for every sample, gap samples included.
                        prevTime = time;
                        prevValue = value;
                    }

                    i++;
                }
            }
        }

        /// <summary>
        /// Draws a translucent box with parameter lines at each non-None sample's time, anchored by
        /// its left edge at row y: rate and width always, ramp times only for modes other than
        /// Continuous and Burst.
        /// </summary>
        public static void DrawStimParams(SKCanvas canvas, GraphBaseControl graph, IList<StimSample> samples, float y) {
            if (samples == null || samples.Count == 0) return;

            float width = (float)graph.ActualWidth;
            float timeWidth = (float)(width / graph.ScaleX);
            float offset = (float)graph.Offset;

            string Rate = Translate.String("Rate") ?? "Rate";
            string Width = Translate.String("Width") ?? "Width";
            string RampUp = Translate.String("RampUp") ?? "Ramp Up";
            string RampDown = Translate.String("RampDown") ?? "Ramp Down";

            using (var textPaint = new SKPaint {
                Color = SKColors.Black,
                TextSize = 12f,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal)
            })
            using (var bgPaint = new SKPaint {
                Color = new SKColor(255, 255, 255, 200),
                Style = SKPaintStyle.Fill
            }) {
                float lineHeight = 16f;

                foreach (var sample in samples) {
                    if (sample.Type == StimType.None) continue;

                    float thisWidth = ((float)sample.Time - offset) * timeWidth;
                    // The left margin is wider than the right because the box extends to the right
                    // of its anchor.
                    if (thisWidth < -200 || thisWidth > width + 50) continue;

                    var lines = new List<string> {
                        Rate + ": " + sample.Rate + " Hz",
                        Width + ": " + sample.Width + " µS"
                    };

                    // Continuous modes have no ramps
                    if (sample.Type != StimType.Continuous && sample.Type != StimType.Burst) {
                        // Ramp times use one optional decimal, so 2 prints as "2" and 1.25 as
                        // "1.3".
                        lines.Add(string.Format("{0}: {1:0.#} sec", RampUp, sample.RampUp));
                        lines.Add(string.Format("{0}: {1:0.#} sec", RampDown, sample.RampDown));
                    }

                    float maxWidth = 0;
                    foreach (var line in lines) {
                        float lineWidth = textPaint.MeasureText(line);
                        if (lineWidth > maxWidth) maxWidth = lineWidth;
                    }

                    // Box is the widest line plus 6 px and 16 px per line; text sits 3 px in from
                    // the left.
                    float boxWidth = maxWidth + 6;
                    float boxHeight = lines.Count * lineHeight;
                    canvas.DrawRect(thisWidth, y, boxWidth, boxHeight, bgPaint);

                    float textY = y + textPaint.TextSize;
                    foreach (var line in lines) {
                        canvas.DrawText(line, thisWidth + 3, textY, textPaint);
                        textY += lineHeight;
                    }
                }
            }
        }

        /// <summary>
        /// Draws the hovered value as a label centred horizontally on the point and 10 px above it,
        /// on a translucent white box.
        /// </summary>
        public static void DrawHoverPoint(SKCanvas canvas, GraphBaseControl graph) {
            if (graph.HoverPoint == null) return;

            float height = (float)graph.ActualHeight;
            float width = (float)graph.ActualWidth;
            GraphPoint hp = graph.HoverPoint.Value;
            // One decimal place: 12.345 becomes "12.3".
            string valueStr = hp.Value.ToString("0.0") + " µV";

            using (var textPaint = new SKPaint {
                Color = SKColors.Black,
                TextSize = 12f,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal)
            })
            using (var bgPaint = new SKPaint {
                Color = new SKColor(255, 255, 255, 200),
                Style = SKPaintStyle.Fill
            }) {
                float strWidth = textPaint.MeasureText(valueStr);
                float textHeight = textPaint.TextSize;
                double x = hp.X - strWidth / 2;
                // Only y is clamped, to 2..height - textHeight - 2: a point at y 15 with 12 px
                // text gives -7, raised to 2.
                float y = hp.Y - textHeight - 10;

                // Constrain within graph bounds so it never gets clipped
                y = Math.Max(2f, Math.Min(y, height - textHeight - 2));

                // The box is 2 px wider on each side and 2 px taller than the text; text is drawn
                // at its baseline.
                canvas.DrawRect((float)x - 2, (float)y, strWidth + 4, textHeight + 2, bgPaint);
                canvas.DrawText(valueStr, (float)x, (float)y + textHeight, textPaint);
            }
        }

        /// <summary>
        /// Writes each marker's comment in the header strip next to its start, truncated with "..."
        /// to the space before the next marker to its right. Markers are walked right to left so
        /// that space is known when each one is reached.
        /// </summary>
        public static void DrawMarkerHeaders(SKCanvas canvas, GraphBaseControl graph) {
            if (!graph.ShowMarkers || !graph.MarkerHeaders) return;

            var markers = graph.Markers;
            if (markers == null || markers.Count == 0) return;

            float width = (float)graph.ActualWidth;
            float timeWidth = (float)(width / graph.ScaleX);
            float offset = (float)graph.Offset;
            const string fontFamily = "Arial";

            using (var textPaint = new SKPaint {
                Color = SKColors.Black,
                TextSize = 12f,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName(fontFamily, SKFontStyle.Normal)
            }) {
                // Width of "..." alone, the least room a truncated label needs after the rightmost
                // one.
                float ellipsisWidth = textPaint.MeasureText("...");

                // NaN means no marker has been placed yet, so the first visible one may run to the
                // right edge.
                float lastStart = float.NaN;

                // Sorted from right to left
                var sortedMarkers = new List<GraphMarker>(markers);
                // Sorting descending by start lets the loop break at the first marker far left of
                // the view, since all later ones are further left.
                sortedMarkers.Sort((a, b) => b.StartTime.CompareTo(a.StartTime));

                foreach (var m in sortedMarkers) {
                    float thisWidth = ((float)m.StartTime.TotalSeconds - offset) * timeWidth;

                    // Markers starting beyond the right margin are skipped without updating
                    // lastStart.
                    if (thisWidth > width + 50) continue;
                    if (thisWidth < -200) break;

                    string text = m.Comments ?? "";
                    // Room runs to the next marker's start, or to the right edge, less 5 px:
                    // lastStart 300 and start 200 leave 95 px.
                    float availableWidth = float.IsNaN(lastStart) ? width - thisWidth - 5 : lastStart - thisWidth - 5;

                    // Markers with no room are skipped without updating lastStart, so the next one
                    // is still bounded by the last marker that had room.
                    if (availableWidth <= 0) continue;

                    float textWidth = textPaint.MeasureText(text);
                    if (textWidth > availableWidth) {
                        // Characters are dropped from the end until text plus "..." fits; if none
                        // fit the text becomes empty and is not drawn.
                        while (text.Length > 0 && textPaint.MeasureText(text + "...") > availableWidth) {
                            text = text.Substring(0, text.Length - 1);
                        }
                        if (text.Length > 0) text += "...";
                    }

                    // Non-first labels are drawn only when even the ellipsis fits the available
                    // space.
                    if (!string.IsNullOrEmpty(text) && (float.IsNaN(lastStart) || ellipsisWidth < availableWidth)) {
                        canvas.DrawText(text, thisWidth + 5, 3 + textPaint.TextSize, textPaint);
                    }

                    // Records this start as the right boundary for the next marker to the left.
                    lastStart = thisWidth;
                }
            }
        }

        /// <summary>
        /// Draws each indicator as a 2 px horizontal line at its value with a dark value box at the
        /// left edge, a small grey cross next to it and the indicator's comment, if any, after
        /// that.
        /// </summary>
        public static void DrawIndicators(SKCanvas canvas, GraphBaseControl graph) {
            var indicators = graph.Indicators;
            if (indicators == null || indicators.Count == 0) return;

            float width = (float)graph.ActualWidth;
            float height = (float)graph.ActualHeight;
            // Used as the full value range: the fraction value / ScaleY is placed within the
            // height below the header strip.
            float valueHeight = (float)graph.ScaleY;
            // When marker headers are showing the indicator area starts below their strip.
            float markerHeaderOffset = (float)((graph.ShowMarkers && graph.MarkerHeaders && graph.Markers != null && graph.Markers.Count > 0) ? Constants.GraphsMarkerHeight : 0);
            float graphHeight = height - markerHeaderOffset;

            using (var lineColorPaint = new SKPaint {
                Color = new SKColor(34, 34, 34),
                Style = SKPaintStyle.Fill,
                IsAntialias = false
            })
            using (var bgPaint = new SKPaint {
                Color = new SKColor(34, 34, 34),
                Style = SKPaintStyle.Fill
            })
            using (var textPaint = new SKPaint {
                Color = SKColors.White,
                TextSize = 12f,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal)
            }) {
                foreach (var ind in indicators) {
                    // Example: ScaleY 100, height 420 and a 20 px header give 400 px, so value 25
                    // lands at 20 + 400 * 0.75 = 320; values outside 0..ScaleY fall outside and
                    // are skipped.
                    float value = (float)(ind.Value / valueHeight);
                    float y = markerHeaderOffset + graphHeight * (1 - value);

                    // Only draw if visible
                    if (y < markerHeaderOffset || y > height) continue;

                    // Draw line
                    canvas.DrawRect(0, y - 1, width, 2, lineColorPaint);

                    // Format value string: < 10.00, < 100.0, or whole number
                    string valueStr;
                    // Decimals shrink with magnitude so the text fits the 30 px box: 5.234 shows
                    // "5.23", 42.17 shows "42.2" and 250.4 shows "250".
                    if (ind.Value < 10) valueStr = ind.Value.ToString("0.00");
                    else if (ind.Value < 100) valueStr = ind.Value.ToString("0.0");
                    else valueStr = ind.Value.ToString("0");

                    const float bgWidth = 30;
                    const float bgHeight = 21;
                    float bgX = 0;

                    // Box is centred vertically on the line.
                    float bgY = y - bgHeight / 2;

                    // Draw background fill rect (vertical center-aligned)
                    canvas.DrawRect(bgX, bgY, bgWidth, bgHeight, bgPaint);

                    // Center text inside rect
                    float strWidth = textPaint.MeasureText(valueStr);
                    float textX = bgX + (bgWidth - strWidth) / 2;
                    // Baseline that centres 12 px text in the 21 px box: bgY + (21 + 12) / 2 - 2 =
                    // bgY + 14.5.
                    float textY = bgY + (bgHeight + textPaint.TextSize) / 2 - 2;

                    canvas.DrawText(valueStr, textX, textY, textPaint);

                    // Close indicator "x" mark
                    float btnX = bgX + bgWidth + 5;
                    // The cross sits 5 px right of the box: two 10 px diagonals centred at (btnX +
                    // 5, y - 9).
                    float btnY = y - 14;

                    using (var xPaint = new SKPaint {
                        Color = new SKColor(102, 102, 102),
                        StrokeWidth = 1.5f,
                        IsAntialias = true,
                        Style = SKPaintStyle.Stroke,
                        StrokeCap = SKStrokeCap.Round
                    }) {
                        const float statusX = 5;
                        float cx = btnX + 5;
                        float cy = btnY + 5;
                        canvas.DrawLine(cx - statusX, cy - statusX, cx + statusX, cy + statusX, xPaint);
                        canvas.DrawLine(cx + statusX, cy - statusX, cx - statusX, cy + statusX, xPaint);
                    }

                    // Comment text next to "x"
                    if (!string.IsNullOrEmpty(ind.Comments)) {
                        using (var commentPaint = new SKPaint {
                            Color = SKColors.Black,
                            TextSize = 12f,
                            IsAntialias = true,
                            Typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal)
                        }) {
                            // The comment starts 18 px right of btnX, past the cross, with its
                            // baseline 4 px above the line.
                            canvas.DrawText(ind.Comments, btnX + 18, btnY + 10, commentPaint);
                        }
                    }
                }
            }
        }
    }
}
