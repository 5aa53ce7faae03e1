/*
 * Draws the graph (template and channel lines, stim regions, work/rest lines, markers and
 * thresholds) with Direct3D 9 on each MainLoop tick of SlimDXGraphBase. All geometry sits in
 * DrawingVertexBuffers that are rebuilt only when a flag asks for it: changed rebuilds everything,
 * stimChanged only the stim and background buffers, and offsetChanged only shifts the world
 * transform. OnPropertyChanged and OnCollectionChanged decide which flag to set, and NeedsRerender
 * reports them. Device reset and destroy events release GPU resources; after a reset the buffers
 * are rebound to the new device and a full rebuild is forced.
 */
using ObnoTec.Controls.Graphs;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SlimDX;
using SlimDX.Direct3D9;

namespace ObnoTec.Controls
{
    public class SlimDxGraph : SlimDXGraphBase
    {
        /// <summary>
        /// Maps control pixels to Direct3D clip space; rebuilt in OnRenderSizeChanged.
        /// </summary>
        private SlimDX.Matrix worldMatrix;
        /// <summary>
        /// Set true at each full rebuild and passed by ref to every GLDXHelper draw call, which can
        /// change it; OnPropertyChanged only scrolls instead of rebuilding while it is true.
        /// </summary>
        private bool drawnToEnd;
        /// <summary>
        /// Offset at the last full rebuild; later forward scrolling is drawn as a translation
        /// measured from this value.
        /// </summary>
        private double currentOffset = 0d;
        private bool stimChanged = true;
        private bool offsetChanged = true;

        /// <summary>
        /// Each stim texture is cached with the colour it was made from, so a colour change causes
        /// it to be re-created in GetStimTexture.
        /// </summary>
        private Texture[] stimTextures = new Texture[4];
        private System.Drawing.Color[] stimTextureColors = new System.Drawing.Color[4];

        private DrawingVertexBuffer<ColoredVertex> bgBuffer = new DrawingVertexBuffer<ColoredVertex>(0);
        private DrawingVertexBuffer<ColoredVertex> emgBuffer = new DrawingVertexBuffer<ColoredVertex>(4096);
        private DrawingVertexBuffer<ColoredVertex> thresholdBuffer = new DrawingVertexBuffer<ColoredVertex>();
        private DrawingVertexBuffer<ColoredVertex> workRestBuffer = new DrawingVertexBuffer<ColoredVertex>();
        private DrawingVertexBuffer<ColoredVertex> markersBuffer = new DrawingVertexBuffer<ColoredVertex>();
        private DrawingVertexBuffer<ColoredVertex> stimOutlineBuffer = new DrawingVertexBuffer<ColoredVertex>();
        private DrawingVertexBuffer<TexturedVertex>[] stimBuffers = new DrawingVertexBuffer<TexturedVertex>[4];
        private DateTime lastRender = DateTime.MinValue;

        public SlimDxGraph()
        {
            // No device handlers are hooked in the designer, so nothing is drawn there.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += SlimDxGraph_Loaded;
                Unloaded += SlimDxGraph_Unloaded;
                MainLoop += SlimDxGraph_MainLoop;
                DeviceDestroyed += SlimDxGraph_DeviceDestroyed;
                DeviceReset += SlimDxGraph_DeviceReset;
            }
            SnapsToDevicePixels = true;

            // Allocating the array leaves null slots, so each textured buffer is created here.
            for (int i = 0; i < 4; i++)
                stimBuffers[i] = new DrawingVertexBuffer<TexturedVertex>();
        }

        /// <summary>
        /// A hidden control redraws only when the base class asks for it.
        /// </summary>
        protected override bool NeedsRerender()
        {
            return base.NeedsRerender() || ((Visibility == Visibility.Visible) && ((offsetChanged || changed) || stimChanged));
        }

        private void SlimDxGraph_MainLoop(object sender, EventArgs e)
        {
            lastRender = DateTime.Now;

            double w = ActualWidth;
            double h = ActualHeight;

            if (Visibility == Visibility.Visible && w > 0 && h > 0)
            {
                // A full rebuild already includes the stim rebuild, hence the else.
                if (changed) RecreateVertexBuffers();
                else if (stimChanged) RecreateStimBuffer();

                offsetChanged = false;

                var scrollPixels = Offset;
                var wm = worldMatrix;

                // Only forward scrolling is translated. Example: width 800, ScaleX 10, Offset 12.5
                // and currentOffset 10 give (12.5 - 10) * 80 = 200 pixels, shifted left in pixel
                // space before worldMatrix scales to clip space.
                if (scrollPixels > currentOffset)
                {
                    scrollPixels = (scrollPixels - currentOffset) * (w / ScaleX);
                    wm = SlimDX.Matrix.Translation((float)-scrollPixels, 0, 0) * wm;
                }

                device.SetTransform(TransformState.World, wm);

                // Render and sampler states are set again every frame, so states left by other
                // drawing cannot carry over.
                device.SetRenderState(RenderState.Lighting, false);
                device.SetRenderState(RenderState.CullMode, Cull.None);

                // Standard alpha blending, so translucent fills show the layers drawn before them.
                device.SetRenderState(RenderState.AlphaBlendEnable, true);
                device.SetRenderState(RenderState.SourceBlend, Blend.SourceAlpha);
                device.SetRenderState(RenderState.DestinationBlend, Blend.InverseSourceAlpha);

                device.SetSamplerState(0, SamplerState.MinFilter, TextureFilter.Linear);
                device.SetSamplerState(0, SamplerState.MagFilter, TextureFilter.Linear);
                // Wrap addressing lets the stim pattern texture repeat across a region.
                device.SetSamplerState(0, SamplerState.AddressU, TextureAddress.Wrap);
                device.SetSamplerState(0, SamplerState.AddressV, TextureAddress.Wrap);

                // Draw order sets layering: background, textured stim fills, outlines, then lines
                // on top; the texture is unset before each untextured buffer.
                device.SetTexture(0, null);
                bgBuffer.Draw();

                for (int i = 0; i < 4; i++)
                {
                    if (!stimBuffers[i].IsEmpty)
                    {
                        device.SetTexture(0, GetStimTexture(i));
                        stimBuffers[i].Draw();
                    }
                }
                device.SetTexture(0, null);
                stimOutlineBuffer.Draw();

                emgBuffer.Draw();
                thresholdBuffer.Draw();
                workRestBuffer.Draw();
                markersBuffer.Draw();
            }
        }

        private void SlimDxGraph_DeviceReset(object sender, EventArgs e)
        {
            // Old resources are released first, the buffers are rebound to the new device, and
            // changed forces the vertices to be rebuilt on the next frame.
            ReleaseResources();
            bgBuffer.Reset(device);
            emgBuffer.Reset(device);
            thresholdBuffer.Reset(device);
            workRestBuffer.Reset(device);
            markersBuffer.Reset(device);
            stimOutlineBuffer.Reset(device);
            for (int i = 0; i < 4; i++)
                stimBuffers[i].Reset(device);
            changed = true;
        }

        private void SlimDxGraph_DeviceDestroyed(object sender, EventArgs e)
        {
            ReleaseResources();
        }

        private void SlimDxGraph_Loaded(object sender, RoutedEventArgs e)
        {
            Initialize(true);
        }

        private void SlimDxGraph_Unloaded(object sender, RoutedEventArgs e)
        {
            Release();
        }

        private void ReleaseResources()
        {
            bgBuffer.Release();
            emgBuffer.Release();
            thresholdBuffer.Release();
            workRestBuffer.Release();
            markersBuffer.Release();
            stimOutlineBuffer.Release();
            for (int i = 0; i < 4; i++)
            {
                stimBuffers[i].Release();
                // Nulling the slot makes GetStimTexture create a new texture on the current
                // device.
                stimTextures[i].Release();
                stimTextures[i] = null;
            }
        }

        /// <summary>Returns a cached D3D9 stim texture for the given pathway index.</summary>
        private SlimDX.Direct3D9.Texture GetStimTexture(int index)
        {
            // The colour is read before the device check, and a null texture is returned while
            // there is no usable device.
            System.Drawing.Color color = GetStimColor(index).ToColor();
            if (device == null || device.Disposed) return null;
            // Rebuilt when missing or when the stim colour differs from the cached one; the old
            // texture is released first.
            if (stimTextures[index] == null || stimTextureColors[index] != color)
            {
                stimTextures[index].Release();
                stimTextures[index] = null;
                stimTextures[index] = TextureExtensions.StimPattern(device, color);
                stimTextureColors[index] = color;
            }
            return stimTextures[index];
        }

        private void RecreateVertexBuffers()
        {
            // The routed event is raised before any buffer is rebuilt.
            RaiseEvent(new RoutedEventArgs(RedrawBufferEvent));

            changed = false;
            drawnToEnd = true;
            // Captured before the stim rebuild, which is drawn relative to this offset.
            currentOffset = Offset;

            int template1 = TemplateColor1.ToArgb();
            int template2 = TemplateColor2.ToArgb();
            int rega = RegaColor.ToArgb();
            bool fill = IsFilled;
            // Work/rest lines start below the marker header only when markers are shown with
            // headers and at least one exists; the top padding is always added.
            float workRestStartY = (float)(((ShowMarkers && MarkerHeaders && (Markers != null) && (Markers.Count > 0)) ? Constants.GraphsMarkerHeight : 0) + Constants.GraphsTopPadding);

            RecreateStimBuffer();

            using (this.emgBuffer.Open())
            {
                // Snapping is passed only when ScaleX is exactly 5.
                bool snap = (ScaleX == 5);

                // Template lines scale with height: TemplateThickness 2 gives 2 at a height of 500
                // and 1 at 250.
                float emgThickness = (float)(TemplateThickness * ActualHeight / 500);
                float emgPointThickness = Constants.GraphLineThickness;

                // Cleared here and then refilled by the DrawLine calls that follow.
                graphPoints.Clear();
                GLDXHelper.DrawLine(this, emgBuffer, this.Template1, template1, template1, 0, emgThickness, false, false, false, ref drawnToEnd, graphPoints);
                GLDXHelper.DrawLine(this, emgBuffer, this.Template2, template2, template2, 0, emgThickness, false, false, false, ref drawnToEnd, graphPoints);

                // This flag is true for Channel1 when it exists; otherwise Channel2 receives it,
                // so at most one channel gets it.
                GLDXHelper.DrawLine(this, emgBuffer, this.Channel1, WorkColor1.ToArgb(), RestColor1.ToArgb(), rega, emgPointThickness, fill, Channel1 != null, snap, ref drawnToEnd, graphPoints);
                GLDXHelper.DrawLine(this, emgBuffer, this.Channel2, WorkColor2.ToArgb(), RestColor2.ToArgb(), rega, emgPointThickness, fill, Channel1 == null, snap, ref drawnToEnd, graphPoints);
                GLDXHelper.DrawLine(this, emgBuffer, this.Channel3, WorkColor3.ToArgb(), RestColor3.ToArgb(), rega, emgPointThickness, fill, false, snap, ref drawnToEnd, graphPoints);
                GLDXHelper.DrawLine(this, emgBuffer, this.Channel4, WorkColor4.ToArgb(), RestColor4.ToArgb(), rega, emgPointThickness, fill, false, snap, ref drawnToEnd, graphPoints);
            }

            using (this.workRestBuffer.Open())
            {
                GLDXHelper.DrawWorkRestLines(this, workRestBuffer, WorkRestLines, workRestStartY, ref drawnToEnd);
            }

            RecreateMarkersBuffer();
            RecreateThresholdBuffer();
        }

        private void RecreateStimBuffer()
        {
            // Cleared first, so a stim change raised while drawing is picked up on the next frame.
            stimChanged = false;

            // Both are open together because DrawStim writes background and outline geometry in
            // one pass.
            using (this.stimOutlineBuffer.Open())
            using (this.bgBuffer.Open())
            {
                // Only trailing null stims are trimmed: stims 0 and 2 set with 1 and 3 null give a
                // count of 3, keeping the null stim 1.
                int stimCount = 4;
                double maxX = MaximumX;
                int stimSkip = StimSkip;

                while (stimCount > 0 && GetStim(stimCount - 1) == null) stimCount--;

                // All four textured buffers are cleared, so indices not drawn below stay empty and
                // MainLoop skips them.
                for (int i = 0; i < 4; i++) stimBuffers[i].Clear();

                for (int i = 0; i < stimCount; i++)
                {
                    // StimSkip shifts which buffer and colour are used, while the stim data itself
                    // is read with index i.
                    int pi = i + stimSkip;
                    using (this.stimBuffers[pi].Open())
                    {
                        GLDXHelper.DrawStim(this, bgBuffer, stimBuffers[pi], stimOutlineBuffer,
                            GetStim(i), i, stimCount, maxX, i, GetStimColor(pi).ToArgb(), currentOffset, ref drawnToEnd);
                    }
                }
            }
        }

        private void RecreateMarkersBuffer()
        {
            using (this.markersBuffer.Open())
            {
                GLDXHelper.DrawMarkers(this, markersBuffer, Markers, markerStart, markerEnd, AddingMarkerType);
            }
        }

        private void RecreateThresholdBuffer()
        {
            using (this.thresholdBuffer.Open())
            {
                // Threshold lines use the work colours darkened by half, drawn 2 pixels thick.
                int t1 = WorkColor1.Darken(0.5f).ToArgb();
                int t2 = WorkColor2.Darken(0.5f).ToArgb();

                if (IsThreshold1Enabled) GLDXHelper.DrawThreshold(this, thresholdBuffer, Threshold1, t1, 2f, ref drawnToEnd);
                if (IsThreshold2Enabled) GLDXHelper.DrawThreshold(this, thresholdBuffer, Threshold2, t2, 2f, ref drawnToEnd);
            }
        }

        protected override void OnCollectionChanged()
        {
            // Any collection change forces a full rebuild on the next frame.
            changed = true;
        }

        protected override void OnPropertyChanged(string name)
        {
            // MaximumX only re-lays the stims; an Offset that moves forward after a complete draw
            // only scrolls; every other change, including Offset moving backward, forces a full
            // rebuild.
            if (name == "MaximumX")
            {
                stimChanged = true;
            }
            else if (name == "Offset" && drawnToEnd && Offset >= currentOffset)
            {
                offsetChanged = true;
            }
            else changed = true;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            float w = (float)ActualWidth;
            float h = (float)ActualHeight;
            // Scales pixels by 2/w and 2/h, then shifts by -1, so x = 0 maps to -1 and x = w to
            // +1; y = 0 likewise maps to -1.
            worldMatrix = SlimDX.Matrix.Scaling(2f / w, 2f / h, 1f) * SlimDX.Matrix.Translation(-1f, -1f, 0f);
        }

        protected override void OnIsAddingMarkerChanged()
        {
            // The marker selection is cleared and everything rebuilt, whether marker mode is
            // turned on or off.
            markerStart = -1;
            markerEnd = -1;
            changed = true;
        }

        protected override void Dispose(bool disposing)
        {
            // The base is disposed first, then the buffers and cached textures owned here.
            base.Dispose(disposing);

            bgBuffer.Dispose();
            emgBuffer.Dispose();
            thresholdBuffer.Dispose();
            workRestBuffer.Dispose();
            markersBuffer.Dispose();
            stimOutlineBuffer.Dispose();
            for (int i = 0; i < 4; i++)
            {
                stimBuffers[i].Dispose();
                stimTextures[i]?.Dispose();
            }
        }
    }

    public static class SlimDXExtensions
    {
        /// <summary>
        /// Disposes only a non-null object that is not yet disposed, so it can be called on empty
        /// slots or more than once.
        /// </summary>
        public static void Release(this SlimDX.ComObject com)
        {
            if (com != null && !com.Disposed)
                com.Dispose();
        }
    }
}
