/*
 * A WPF graph control drawn with SkiaSharp that turns two templates, four channels, stimulation
 * groups, work/rest lines, markers and thresholds into cached paths and path buffers, then replays
 * them on every paint. Property and collection changes only set dirty flags. The Render handler,
 * holding bufferLock, rebuilds whatever those flags call for before drawing. It then draws the
 * cached layers in a fixed back-to-front order under a world matrix, and finally draws headers,
 * labels and indicators in plain control coordinates. Segment paths are owned by the per-channel
 * lists and disposed whenever the lists are cleared, while paints and buffers live until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Drawing;
using System.ComponentModel;

using SkiaSharp;
using SkiaSharp.Views.Desktop;
using ObnoTec.Controls.Graphs;

namespace ObnoTec.Controls {
	/// <summary>
	/// Stored per-segment fill polygon with its resolved color.
	/// Owns the path — callers must call Dispose().
	/// </summary>
	sealed class SkiaFillSegment : IDisposable {
		/// <summary>
		/// Takes ownership of the path; the segment must be disposed before it is dropped from its
		/// list.
		/// </summary>
		public SkiaFillSegment(SKPath path, SKColor color) {
			Path = path;
			Color = color;
		}
		public SKPath Path { get; }
		public SKColor Color { get; }
		/// <summary>
		/// Tolerates a null path, so disposing a segment built without geometry does not throw.
		/// </summary>
		public void Dispose() => Path?.Dispose();
	}

	/// <summary>
	/// Stored per-segment stroke path with its resolved color and width.
	/// Owns the path — callers must call Dispose().
	/// </summary>
	sealed class SkiaStrokeSegment : IDisposable {
		/// <summary>
		/// Takes ownership of the path and stores the width per segment, so segments in one list
		/// can be stroked at different widths.
		/// </summary>
		public SkiaStrokeSegment(SKPath path, SKColor color, float strokeWidth) {
			Path = path;
			Color = color;
			StrokeWidth = strokeWidth;
		}
		public SKPath Path { get; }
		public SKColor Color { get; }
		public float StrokeWidth { get; }
		public void Dispose() => Path?.Dispose();
	}

	public class SkiaSharpGraph : SkiaSharpGraphBase {
		// =====================================================================
		// FIELDS
		// =====================================================================

		private SKMatrix worldMatrix;
		/// <summary>
		/// Set true at the start of each rebuild and passed by reference to every geometry builder,
		/// which may change it; OnPropertyChanged reads it to decide how an Offset change is
		/// handled.
		/// </summary>
		private bool drawnToEnd;
		/// <summary>
		/// The Offset value the cached geometry was built for; Render translates by the difference
		/// between this and the live Offset.
		/// </summary>
		private double currentOffset;

		public double LastRenderTime { get; private set; }

		// Dirty flags
		private bool stimChanged = true;
		/// <summary>
		/// Each flag marks one group of layers as stale; a full rebuild clears all three because it
		/// regenerates their layers anyway.
		/// </summary>
		private bool colorsChanged = false;
		private bool markersChanged = false;
		private bool thresholdChanged = false;

		// Thread safety for buffer access between render thread and UI thread
		private readonly object bufferLock = new object();

		// Cached stim shaders
		private SKShader[] stimShaders = new SKShader[4];
		/// <summary>
		/// Colour each cached shader was created for, compared on every paint to detect a stim
		/// colour change.
		/// </summary>
		private Color[] stimShaderColors = new Color[4];

		// Per-channel segment lists
		private readonly List<SkiaFillSegment>[] channelFillSegments = new List<SkiaFillSegment>[4];
		/// <summary>
		/// One list per channel index 0–3, rebuilt together with the fill lists and drawn after
		/// them so strokes sit on top of the fills.
		/// </summary>
		private readonly List<SkiaStrokeSegment>[] channelStrokeSegments = new List<SkiaStrokeSegment>[4];
		/// <summary>
		/// Index 0 holds Template1 strokes and index 1 holds Template2 strokes.
		/// </summary>
		private readonly List<SkiaStrokeSegment>[] templateStrokeSegments = new List<SkiaStrokeSegment>[2];

		// Path buffers (non-channel geometry)
		private readonly SkiaPathBuffer bgBuffer = new SkiaPathBuffer();
		private readonly SkiaPathBuffer fillBuffer = new SkiaPathBuffer();
		/// <summary>
		/// Only receives geometry in dot mode; otherwise it is opened empty, so drawing it in
		/// Render adds nothing.
		/// </summary>
		private readonly SkiaPathBuffer emgBuffer = new SkiaPathBuffer();
		private readonly SkiaPathBuffer thresholdBuffer = new SkiaPathBuffer();
		private readonly SkiaPathBuffer workRestBuffer = new SkiaPathBuffer();
		private readonly SkiaPathBuffer markersBuffer = new SkiaPathBuffer();
		private readonly SkiaPathBuffer stimOutlineBuffer = new SkiaPathBuffer();
		private SkiaPathBuffer[] stimBuffers = new SkiaPathBuffer[4];

		// Paints (long-lived, reused every frame)
		private readonly SKPaint bgPaint = new SKPaint { Style = SKPaintStyle.Fill };
		private readonly SKPaint fillPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true, Color = SKColors.White };
		private readonly SKPaint emgPaint = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, Color = SKColors.White };
		private readonly SKPaint thresholdPaint = new SKPaint { Style = SKPaintStyle.Fill };
		private readonly SKPaint workRestPaint = new SKPaint { Style = SKPaintStyle.Fill };
		private readonly SKPaint markersPaint = new SKPaint { Style = SKPaintStyle.Fill };
		private readonly SKPaint stimOutlinePaint = new SKPaint { Style = SKPaintStyle.Fill };
		private SKPaint[] stimPaints = new SKPaint[4];
		private readonly SKPaint dotPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };

		// =====================================================================
		// CTOR
		// =====================================================================

		public SkiaSharpGraph() {
			// The handlers are wired only at run time, so the designer never loads, renders or
			// releases Skia resources.
			if (!DesignerProperties.GetIsInDesignMode(this)) {
				Loaded += SkiaSharpGraph_Loaded;
				Unloaded += SkiaSharpGraph_Unloaded;
				Render += SkiaSharpGraph_Render;
				ElementDestroyed += SkiaSharpGraph_ElementDestroyed;
			}

			SnapsToDevicePixels = true;
			EnableHoverDots = false;

			// Every array slot is filled here whether or not the handlers were wired, so Render,
			// ClearSegments and Dispose never index a null buffer, paint or list.
			for (var i = 0; i < 4; i++) {
				stimBuffers[i] = new SkiaPathBuffer();
				stimPaints[i] = new SKPaint { Style = SKPaintStyle.Fill };
				channelFillSegments[i] = new List<SkiaFillSegment>();
				channelStrokeSegments[i] = new List<SkiaStrokeSegment>();
			}

			for (var i = 0; i < templateStrokeSegments.Length; i++)
				templateStrokeSegments[i] = new List<SkiaStrokeSegment>();

			// Round joins and caps keep thick channel strokes free of spikes at sharp turns.
			emgPaint.StrokeJoin = SKStrokeJoin.Round;
			emgPaint.StrokeCap = SKStrokeCap.Round;
			dotPaint.Color = SKColors.White;
		}

		// =====================================================================
		// DIAGNOSTICS
		// =====================================================================

		public double LastRebuildTimeMs { get; private set; }
		public double LastStimBuildMs { get; private set; }
		public double LastEmgBuildMs { get; private set; }
		public double LastWorkRestBuildMs { get; private set; }
		public double LastMarkersBuildMs { get; private set; }
		public double LastThresholdBuildMs { get; private set; }
		/// <summary>
		/// Counts one per stored segment path plus the TriangleCount of the outline, work/rest,
		/// markers and threshold buffers; the background, stim pattern and dot buffers are not
		/// included.
		/// </summary>
		public int LastTriangleCount { get; private set; }

		// =====================================================================
		// EVENT HANDLERS
		// =====================================================================

		private void SkiaSharpGraph_Loaded(object sender, RoutedEventArgs e) {
			// Initialize is called each time the control is loaded, including a reload after
			// Unloaded.
			Initialize(true);
		}

		private void SkiaSharpGraph_Unloaded(object sender, RoutedEventArgs e) {
			// Paints and buffers live until Dispose: a later Loaded draws with them again
			ReleaseResources();
			// Unloading disposed the segment paths, so forcing a full rebuild makes the next paint
			// regenerate them.
			changed = true;
		}

		private void SkiaSharpGraph_ElementDestroyed(object sender, EventArgs e) {
			// Releases the same per-channel geometry as Unloaded; the paints and buffers stay
			// until Dispose.
			ReleaseResources();
		}

		// =====================================================================
		// RENDERING
		// =====================================================================

		private void SkiaSharpGraph_Render(object sender, SKPaintSurfaceEventArgs e) {
			// The elapsed time is recorded even when nothing is drawn because the control is
			// hidden or has no size.
			var sw = Stopwatch.StartNew();

			var canvas = e.Surface.Canvas;
			var w = ActualWidth;
			var h = ActualHeight;

			if (Visibility == Visibility.Visible && w > 0.0 && h > 0.0) {
				lock (bufferLock) {
					// A full rebuild already includes the stim layers, so the stim-only rebuild
					// runs only when nothing else is dirty.
					if (changed) {
						RecreateVertexBuffers();
					} else if (stimChanged) {
						RecreateStimBuffer();
					}

					// The whole control area is cleared to white before the cached layers are
					// drawn over it.
					using (var bgColorPaint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill }) {
						canvas.DrawRect(0, 0, (float)w, (float)h, bgColorPaint);
					}

					var offset = Offset;
					var world = worldMatrix;
					if (Math.Abs(offset - currentOffset) > 0.0001) {
						// Converts the Offset change from data units into pixels using w / ScaleX
						// pixels per unit; e.g. Offset 10, currentOffset 8, width 800 and ScaleX
						// 20 give 2 × 40 = 80 px, translated as -80 so the content moves left.
						var pixOff = (offset - currentOffset) * (w / ScaleX);
						var scMat = SKMatrix.CreateTranslation((float)-pixOff, 0f);
						world = world.PostConcat(scMat);
						System.Diagnostics.Debug.WriteLine($"[SkiaSharp] ⚠️ TRANSFORM APPLIED - Offset={Offset:F2}, currentOffset={currentOffset:F2}, translateX={-pixOff:F2}, emgTriangles={emgBuffer.TriangleCount}, fillTriangles={fillBuffer.TriangleCount}");
					}

					// Save and Restore bracket the world transform, so the header and label
					// helpers after Restore draw without it.
					canvas.Save();
					canvas.SetMatrix(world);

					// Layers are painted back to front: background, stim patterns, stim outlines,
					// channel fills, channel strokes, template strokes, dots, thresholds,
					// work/rest lines and markers.
					bgBuffer.Draw(canvas, bgPaint);

					for (var i = 0; i < 4; i++) {
						if (!stimBuffers[i].IsEmpty) {
							// The shader is looked up every frame so that a stim colour change
							// takes effect without a buffer rebuild.
							stimPaints[i].Shader = GetStimShader(i);
							stimBuffers[i].Draw(canvas, stimPaints[i]);
						}
					}

					stimOutlineBuffer.Draw(canvas, stimOutlinePaint);

					// Fill segments — draw each polygon with its stored per-segment color
					for (var i = 0; i < channelFillSegments.Length; i++) {
						var fillList = channelFillSegments[i];
						if (fillList == null) continue;
						foreach (var seg in fillList) {
							// fillPaint is shared by all segments, so its colour must be set
							// before each polygon is drawn.
							fillPaint.Color = seg.Color;
							canvas.DrawPath(seg.Path, fillPaint);
						}
					}

					// Channel stroke segments — draw each individually
					for (var i = 0; i < channelStrokeSegments.Length; i++) {
						var list = channelStrokeSegments[i];
						if (list == null) continue;
						foreach (var seg in list) {
							// emgPaint is shared by channel and template strokes, so both colour
							// and width are reset for every segment.
							emgPaint.Color = seg.Color;
							emgPaint.StrokeWidth = seg.StrokeWidth;
							canvas.DrawPath(seg.Path, emgPaint);
						}
					}

					// Template stroke segments
					foreach (var list in templateStrokeSegments) {
						if (list == null) continue;
						foreach (var seg in list) {
							emgPaint.Color = seg.Color;
							emgPaint.StrokeWidth = seg.StrokeWidth;
							canvas.DrawPath(seg.Path, emgPaint);
						}
					}

					// The blend mode is set explicitly so dots blend over the strokes beneath
					// them.
					dotPaint.BlendMode = SKBlendMode.SrcOver;
					emgBuffer.Draw(canvas, dotPaint, SKBlendMode.SrcOver);

					thresholdBuffer.Draw(canvas, thresholdPaint);
					workRestBuffer.Draw(canvas, workRestPaint);
					markersBuffer.Draw(canvas, markersPaint);

					canvas.Restore();

					// Must use the same condition as the rebuild's topY so the text rows line up
					// with the geometry below the marker header.
					var hasMarkers = ShowMarkers && MarkerHeaders && Markers != null && Markers.Count > 0;
					SkiaGraphHelper.DrawMarkerHeaders(canvas, this);

					// Work/rest labels start 2 px below the marker header, or 2 px from the top
					// when no headers are shown; stim parameters sit 20 px lower.
					var topY = (float)(hasMarkers ? Constants.GraphsMarkerHeight : 0) + 2f;
					SkiaGraphHelper.DrawWorkRestLabels(canvas, this, WorkRestLines, topY);

					var paramsY = (float)(hasMarkers ? Constants.GraphsMarkerHeight : 0) + 20f;
					SkiaGraphHelper.DrawStimParams(canvas, this, StimParams, paramsY);

					SkiaGraphHelper.DrawStimValues(canvas, this);
					SkiaGraphHelper.DrawHoverPoint(canvas, this);
					SkiaGraphHelper.DrawIndicators(canvas, this);
				} // end lock
			}

			sw.Stop();
			LastRenderTime = sw.Elapsed.TotalMilliseconds;
		}

		// =====================================================================
		// SEGMENT LIST MANAGEMENT
		// =====================================================================

		private void ReleaseResources() {
			// The shaders belong to SkiaShaderExtensions' cache, shared by every graph: forget, don't dispose
			for (var i = 0; i < 4; i++) {
				// Only the references are dropped; GetStimShader fetches new shaders on the next
				// paint.
				stimShaders[i] = null;
			}
			// Disposes every segment path and empties the lists, so nothing is drawn until the
			// next rebuild.
			ClearAllChannelSegments();
		}

		/// <summary>
		/// A null list is ignored; each segment is disposed before the list is cleared so its path
		/// is released.
		/// </summary>
		private void ClearSegments(List<SkiaFillSegment> segments) {
			if (segments == null) return;
			foreach (var seg in segments) seg.Dispose();
			segments.Clear();
		}

		private void ClearSegments(List<SkiaStrokeSegment> segments) {
			if (segments == null) return;
			foreach (var seg in segments) seg.Dispose();
			segments.Clear();
		}

		private void ClearAllChannelSegments() {
			for (var i = 0; i < channelFillSegments.Length; i++)
				ClearSegments(channelFillSegments[i]);
			for (var i = 0; i < channelStrokeSegments.Length; i++)
				ClearSegments(channelStrokeSegments[i]);
			for (var i = 0; i < templateStrokeSegments.Length; i++)
				ClearSegments(templateStrokeSegments[i]);
		}

		// =====================================================================
		// STIM SHADER
		// =====================================================================

		private SKShader GetStimShader(int index) {
			// The System.Drawing colour is compared with the cached one, so any change in any
			// channel, alpha included, replaces the shader.
			var stimColor = GetStimColor(index).ToColor();

			if (stimShaders[index] == null || stimShaderColors[index] != stimColor) {
				stimShaders[index] = null;
				stimShaders[index] = SkiaShaderExtensions.StimPatternShader(new SKColor(stimColor.R, stimColor.G, stimColor.B, stimColor.A));
				stimShaderColors[index] = stimColor;
			}

			return stimShaders[index];
		}

		// =====================================================================
		// BUFFER RECREATION
		// =====================================================================

		private void RecreateVertexBuffers() {
			var sw = Stopwatch.StartNew();

			// The event is raised before any flag is reset or geometry is built, so handlers run
			// before the rebuild.
			RaiseEvent(new RoutedEventArgs(RedrawBufferEvent));

			// Cleared right away so a property change arriving later in this pass is not lost.
			var needsFullRebuild = changed;
			changed = false;
			// Starts true for each pass; the builders receive it by reference and may clear it.
			drawnToEnd = true;

			var templateColor1 = TemplateColor1.ToSKColor();
			var templateColor2 = TemplateColor2.ToSKColor();
			var regaColor = RegaColor.ToSKColor();
			var isFilled = IsFilled;

			// Geometry starts below the marker header row when markers and their headers are both
			// shown, plus the fixed top padding.
			var topY = (float)((ShowMarkers && MarkerHeaders && Markers != null && Markers.Count > 0
				? Constants.GraphsMarkerHeight : 0) + Constants.GraphsTopPadding);

			// =================================================================
			// FULL REBUILD
			// =================================================================

			if (needsFullRebuild) {
				// Old paths are disposed before the builders append, otherwise segments from
				// earlier passes would pile up and be drawn again.
				ClearAllChannelSegments();
				// The rebuilt geometry is tied to the current Offset, so the translation in Render
				// becomes zero until Offset moves again.
				currentOffset = Offset;

				var stimSw = Stopwatch.StartNew();
				RecreateStimBuffer();
				stimSw.Stop();
				LastStimBuildMs = stimSw.Elapsed.TotalMilliseconds;

				var emgSw = Stopwatch.StartNew();
				using (emgBuffer.Open()) {
					// Opening emgBuffer discards earlier dots; fillBuffer is reset alongside it.
					fillBuffer.Reset();

					// Dot mode is chosen only when ScaleX is exactly 5.0; any other value,
					// including 5.0001, draws ordinary lines.
					var dotMode = ScaleX == 5.0;
					// Template thickness scales with the control height against a 500 px
					// reference; e.g. TemplateThickness 3 at 250 px height gives 1.5.
					var templateThickness = (float)(TemplateThickness * ActualHeight / 500.0);
					var lineThickness = Constants.GraphLineThickness;
					// graphPoints is cleared once, and all six build calls append to it in order,
					// templates before channels.
					graphPoints.Clear();

					// Template 1
					SkiaGraphHelper.BuildLineGeometry(this, Template1, templateColor1, templateColor1, SKColors.Transparent,
						templateThickness, false, false, ref drawnToEnd, graphPoints, null, templateStrokeSegments[0],
						dotMode ? emgBuffer : null, currentOffset, true);

					// Template 2
					SkiaGraphHelper.BuildLineGeometry(this, Template2, templateColor2, templateColor2, SKColors.Transparent,
						templateThickness, false, false, ref drawnToEnd, graphPoints, null, templateStrokeSegments[1],
						dotMode ? emgBuffer : null, currentOffset, true);

					// Channel 1
					SkiaGraphHelper.BuildLineGeometry(this, Channel1, WorkColor1.ToSKColor(), RestColor1.ToSKColor(),
						regaColor, lineThickness, isFilled, dotMode, ref drawnToEnd,
						graphPoints, channelFillSegments[0], channelStrokeSegments[0],
						dotMode ? emgBuffer : null, currentOffset, false);

					// Channel 2
					SkiaGraphHelper.BuildLineGeometry(this, Channel2, WorkColor2.ToSKColor(), RestColor2.ToSKColor(),
						regaColor, lineThickness, isFilled, dotMode, ref drawnToEnd,
						graphPoints, channelFillSegments[1], channelStrokeSegments[1],
						dotMode ? emgBuffer : null, currentOffset, false);

					// Channel 3
					SkiaGraphHelper.BuildLineGeometry(this, Channel3, WorkColor3.ToSKColor(), RestColor3.ToSKColor(),
						regaColor, lineThickness, isFilled, dotMode, ref drawnToEnd,
						graphPoints, channelFillSegments[2], channelStrokeSegments[2],
						dotMode ? emgBuffer : null, currentOffset, false);

					// Channel 4
					SkiaGraphHelper.BuildLineGeometry(this, Channel4, WorkColor4.ToSKColor(), RestColor4.ToSKColor(),
						regaColor, lineThickness, isFilled, dotMode, ref drawnToEnd,
						graphPoints, channelFillSegments[3], channelStrokeSegments[3],
						dotMode ? emgBuffer : null, currentOffset, false);
				}
				emgSw.Stop();
				LastEmgBuildMs = emgSw.Elapsed.TotalMilliseconds;

				var workRestSw = Stopwatch.StartNew();
				using (workRestBuffer.Open()) {
					// Work/rest lines start at the same topY as the channel geometry and share the
					// drawnToEnd flag.
					SkiaGraphHelper.DrawWorkRestLines(this, workRestBuffer, WorkRestLines, topY, ref drawnToEnd);
				}
				workRestSw.Stop();
				LastWorkRestBuildMs = workRestSw.Elapsed.TotalMilliseconds;

				var markersSw = Stopwatch.StartNew();
				RecreateMarkersBuffer();
				markersSw.Stop();
				LastMarkersBuildMs = markersSw.Elapsed.TotalMilliseconds;

				var thresholdSw = Stopwatch.StartNew();
				RecreateThresholdBuffer();
				thresholdSw.Stop();
				LastThresholdBuildMs = thresholdSw.Elapsed.TotalMilliseconds;

				// The full rebuild has just regenerated these layers, so their pending flags are
				// cleared.
				markersChanged = false;
				colorsChanged = false;
				thresholdChanged = false;

				// =============================================================
				// PARTIAL UPDATES
				// =============================================================
			} else {

				// Regenerates only the layers whose flags are set, using the same template and
				// channel build sequence as the full rebuild.
				if (colorsChanged) {
					ClearAllChannelSegments();
					var emgSw = Stopwatch.StartNew();
					using (emgBuffer.Open()) {
						fillBuffer.Reset();

						var dotMode = ScaleX == 5.0;
						var templateThickness = (float)(TemplateThickness * ActualHeight / 500.0);
						var lineThickness = Constants.GraphLineThickness;
						graphPoints.Clear();

						SkiaGraphHelper.BuildLineGeometry(this, Template1, templateColor1, templateColor1, SKColors.Transparent,
							templateThickness, false, false, ref drawnToEnd, graphPoints, null, templateStrokeSegments[0],
							dotMode ? emgBuffer : null, currentOffset, true);

						SkiaGraphHelper.BuildLineGeometry(this, Template2, templateColor2, templateColor2, SKColors.Transparent,
							templateThickness, false, false, ref drawnToEnd, graphPoints, null, templateStrokeSegments[1],
							dotMode ? emgBuffer : null, currentOffset, true);

						SkiaGraphHelper.BuildLineGeometry(this, Channel1, WorkColor1.ToSKColor(), RestColor1.ToSKColor(),
							regaColor, lineThickness, isFilled, dotMode, ref drawnToEnd,
							graphPoints, channelFillSegments[0], channelStrokeSegments[0],
							dotMode ? emgBuffer : null, currentOffset, false);

						SkiaGraphHelper.BuildLineGeometry(this, Channel2, WorkColor2.ToSKColor(), RestColor2.ToSKColor(),
							regaColor, lineThickness, isFilled, dotMode, ref drawnToEnd,
							graphPoints, channelFillSegments[1], channelStrokeSegments[1],
							dotMode ? emgBuffer : null, currentOffset, false);

						SkiaGraphHelper.BuildLineGeometry(this, Channel3, WorkColor3.ToSKColor(), RestColor3.ToSKColor(),
							regaColor, lineThickness, isFilled, dotMode, ref drawnToEnd,
							graphPoints, channelFillSegments[2], channelStrokeSegments[2],
							dotMode ? emgBuffer : null, currentOffset, false);

						SkiaGraphHelper.BuildLineGeometry(this, Channel4, WorkColor4.ToSKColor(), RestColor4.ToSKColor(),
							regaColor, lineThickness, isFilled, dotMode, ref drawnToEnd,
							graphPoints, channelFillSegments[3], channelStrokeSegments[3],
							dotMode ? emgBuffer : null, currentOffset, false);
					}
					emgSw.Stop();
					LastEmgBuildMs = emgSw.Elapsed.TotalMilliseconds;
					colorsChanged = false;
				}

				if (markersChanged) {
					var markersSw = Stopwatch.StartNew();
					RecreateMarkersBuffer();
					markersSw.Stop();
					LastMarkersBuildMs = markersSw.Elapsed.TotalMilliseconds;
					markersChanged = false;
				}

				if (thresholdChanged) {
					var thresholdSw = Stopwatch.StartNew();
					RecreateThresholdBuffer();
					thresholdSw.Stop();
					LastThresholdBuildMs = thresholdSw.Elapsed.TotalMilliseconds;
					thresholdChanged = false;
				}
			}

			sw.Stop();
			LastRebuildTimeMs = sw.Elapsed.TotalMilliseconds;

			// Summed after the timing stops, so LastRebuildTimeMs does not include this count.
			LastTriangleCount =
				channelFillSegments.Sum(list => list?.Count ?? 0) +
				channelStrokeSegments.Sum(list => list?.Count ?? 0) +
				templateStrokeSegments.Sum(list => list?.Count ?? 0) +
				stimOutlineBuffer.TriangleCount +
				workRestBuffer.TriangleCount +
				markersBuffer.TriangleCount +
				thresholdBuffer.TriangleCount;
		}

		// =====================================================================
		// INDIVIDUAL BUFFER RECREATION
		// =====================================================================

		private void RecreateStimBuffer() {
			// Cleared first, so a MaximumX change arriving while the buffers are being built
			// schedules another pass.
			stimChanged = false;

			// Both buffers stay open around the loop so every stim group appends to the same
			// background and outline geometry.
			using (stimOutlineBuffer.Open()) {
				using (bgBuffer.Open()) {
					var n = 4;
					var widthMax = MaximumX;
					var skip = StimSkip;

					// Trailing null stims are trimmed: with stims set at indices 0 and 1 and nulls
					// at 2 and 3, n becomes 2; a null between set stims still counts.
					while (n > 0 && GetStim(n - 1) == null)
						n--;

					// All four pattern buffers are cleared so groups not rebuilt below stay empty
					// and Render skips them.
					for (var i = 0; i < 4; i++)
						stimBuffers[i].Clear();

					for (var i = 0; i < n; i++) {
						// The stim is read from index i but stored and coloured at i + StimSkip; n
						// + StimSkip must not exceed 4, or the buffer index is out of range.
						var groupIndex = i + skip;
						using (stimBuffers[groupIndex].Open()) {
							SkiaGraphHelper.DrawStim(this, bgBuffer, stimBuffers[groupIndex], stimOutlineBuffer,
								GetStim(i), i, n, widthMax, i, GetStimColor(groupIndex).ToSKColor(), currentOffset, ref drawnToEnd);
						}
					}
				}
			}
		}

		private void RecreateMarkersBuffer() {
			using (markersBuffer.Open()) {
				// Rebuilds from the marker list together with the markerStart/markerEnd range and
				// AddingMarkerType, so an in-progress marker is drawn too.
				SkiaGraphHelper.DrawMarkers(this, markersBuffer, Markers, markerStart, markerEnd, AddingMarkerType, currentOffset);
			}
		}

		private void RecreateThresholdBuffer() {
			using (thresholdBuffer.Open()) {
				// Each threshold is drawn in its channel's work colour darkened by 0.5: threshold
				// 1 follows WorkColor1 and threshold 2 follows WorkColor2.
				var threshColor1 = WorkColor1.Darken(0.5f).ToSKColor();
				var threshColor2 = WorkColor2.Darken(0.5f).ToSKColor();

				// The enable flags are read at rebuild time; a disabled threshold leaves nothing
				// in the freshly opened buffer.
				if (IsThreshold1Enabled)
					SkiaGraphHelper.DrawThreshold(this, thresholdBuffer, Threshold1, threshColor1, 2f, ref drawnToEnd, currentOffset);

				if (IsThreshold2Enabled)
					SkiaGraphHelper.DrawThreshold(this, thresholdBuffer, Threshold2, threshColor2, 2f, ref drawnToEnd, currentOffset);
			}
		}

		// =====================================================================
		// PROPERTY CHANGE HANDLING
		// =====================================================================

		protected override void OnCollectionChanged() {
			// Any collection change forces a full rebuild of every layer.
			changed = true;
			base.OnCollectionChanged();
		}

		protected override void OnPropertyChanged(string name) {
			// A MaximumX change only marks the stim layers, which Render rebuilds by themselves
			// when nothing else is dirty.
			if (name == nameof(MaximumX)) {
				stimChanged = true;
				base.OnPropertyChanged(name);
			} else if (name == nameof(Offset) && drawnToEnd && Offset >= currentOffset) {
				changed = true;
				base.OnPropertyChanged(name);
			} else {
				// Names are matched by suffix or prefix, so every property ending in "Color", such
				// as WorkColor3 or TemplateColor1, marks colours as changed.
				if (name.EndsWith("Color")) {
					colorsChanged = true;
					changed = true;
				} else if (name == nameof(Markers) || name == nameof(ShowMarkers) || name == nameof(MarkerHeaders)) {
					markersChanged = true;
					changed = true;
				} else if (name.StartsWith("Threshold") || name.StartsWith("IsThreshold")) {
					thresholdChanged = true;
					changed = true;
				} else {
					changed = true;
				}
				// The base handler runs only after the flags are set, so anything it triggers sees
				// the updated state.
				base.OnPropertyChanged(name);
			}
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
			base.OnRenderSizeChanged(sizeInfo);

			// The world matrix goes back to identity on each size change, and a full rebuild
			// regenerates geometry for the new size.
			worldMatrix = SKMatrix.Identity;

			changed = true;
		}

		protected override void OnIsAddingMarkerChanged() {
			base.OnIsAddingMarkerChanged();
			// A full rebuild is requested so the marker buffer reflects the new adding state.
			changed = true;
		}

		// =====================================================================
		// DISPOSAL
		// =====================================================================

		protected override void Dispose(bool disposing) {
			// Frees the long-lived buffers and paints; the segment paths are released through
			// ReleaseResources on Unloaded or ElementDestroyed.
			if (disposing) {
				bgBuffer?.Dispose();
				fillBuffer?.Dispose();
				emgBuffer?.Dispose();
				thresholdBuffer?.Dispose();
				workRestBuffer?.Dispose();
				markersBuffer?.Dispose();
				stimOutlineBuffer?.Dispose();

				// All four stim slots were filled in the constructor, so each one gets disposed.
				for (var i = 0; i < 4; i++) {
					stimBuffers[i]?.Dispose();
				}

				bgPaint?.Dispose();
				fillPaint?.Dispose();
				emgPaint?.Dispose();
				thresholdPaint?.Dispose();
				workRestPaint?.Dispose();
				markersPaint?.Dispose();
				stimOutlinePaint?.Dispose();
				for (var i = 0; i < 4; i++)
					stimPaints[i]?.Dispose();
				dotPaint?.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
