/*
 * Checks LttbDownsampler and the Skia helpers for the stim band on synthetic data, without any UI.
 * One test builds 1000 samples that switch from Work to Rest at index 500 and checks which points
 * survive downsampling. The other checks that the hatch shader and bitmap are cached per colour,
 * and that a rectangle drawn through SkiaPathBuffer shows the hatch pattern.
 */
using System.Linq;
using ObnoTec;
using ObnoTec.Controls.Graphs;
using ObnoTec.Models;
using SkiaSharp;
using Xunit;

// The plain logic beneath the graph controls: downsampling and the Skia drawing of the stim band
public class GraphLogicTests
{
    /// <summary>
    /// Times step by 0.01 and values stay within 30 to 40; for example, i = 1 gives 30 + 37 % 11 =
    /// 34.
    /// </summary>
    static Sample[] WorkThenRest() => Enumerable.Range(0, 1000)
        .Select(i => new Sample(i * 0.01, 30 + (i * 37 % 11), i < 500 ? SampleType.Work : SampleType.Rest)).ToArray();

    [Fact]
    public void DownsamplingKeepsTheTypeTransitions()
    {
        var data = WorkThenRest();
        // The stats report 1000 samples in and 50 out; both sides of the Work-to-Rest change and
        // both endpoints must survive, in time order.
        var result = LttbDownsampler.DownsampleWithStats(data, 50, true, out var stats);
        Assert.Equal((1000, 50), (stats.OriginalCount, stats.DownsampledCount));
        Assert.Contains(data[499], result);
        Assert.Contains(data[500], result);     // the first rest sample
        Assert.Equal(data[0], result[0]);
        Assert.Equal(data[999], result[^1]);
        Assert.Equal(result.OrderBy(s => s.time), result);

        var plain = LttbDownsampler.Downsample(data, 50, false);
        Assert.Equal(50, plain.Count);
        // A target above the sample count returns the same array instance, not a copy.
        Assert.Same(data, LttbDownsampler.Downsample(data, 2000));
        // Even a target of 1 yields the first and last samples.
        Assert.Equal(new[] { data[0], data[999] }, LttbDownsampler.Downsample(data, 1));
        data[700] = new Sample(data[700].Time, data[700].Value, SampleType.Rest | SampleType.Gap);
        Assert.Contains(data[700], LttbDownsampler.Downsample(data, 50));   // a lone gap sample stays
    }

    [Fact]
    public void StimBandShowsTheCachedHatchPattern()
    {
        var color = new SKColor(40, 120, 220, 255);
        var shader = SkiaShaderExtensions.StimPatternShader(color);
        // A second request for the same colour returns the identical shader object.
        Assert.Same(shader, SkiaShaderExtensions.StimPatternShader(color));
        var pattern = SkiaShaderExtensions.StimPatternBitmap(color);
        Assert.Equal(color, pattern.GetPixel(20, 0));
        Assert.NotEqual(color, pattern.GetPixel(100, 0));   // a grey stripe
        // Twelve other colours are requested to push the first pattern out of the cache.
        for (byte n = 0; n < 12; n++)
            SkiaShaderExtensions.StimPatternBitmap(new SKColor(n, 0, 0));
        Assert.NotEqual(System.IntPtr.Zero, pattern.Handle);   // evicted from the cache, not disposed under its user

        using var buffer = new SkiaPathBuffer();
        using (buffer.Open())
            buffer.AddRectangle(0, 0, 200, 100, color);
        // The rectangle is stored as two triangles.
        Assert.Equal(2, buffer.TriangleCount);
        using var surface = SKSurface.Create(new SKImageInfo(200, 100));
        surface.Canvas.Clear(SKColors.White);
        using (var paint = new SKPaint { Style = SKPaintStyle.Fill, Shader = shader })
            buffer.Draw(surface.Canvas, paint);
        using var image = surface.Snapshot();
        using var pixels = SKBitmap.FromImage(image);
        // The band must match the pattern bitmap pixel for pixel at both x positions.
        foreach (var x in new[] { 20, 150 })           // the band shows the hatch, stripes and all
            Assert.Equal(pattern.GetPixel(x, 50), pixels.GetPixel(x, 50));
        Assert.NotEqual(pixels.GetPixel(20, 50), pixels.GetPixel(150, 50));

        buffer.Clear();
        Assert.True(buffer.IsEmpty);
    }
}
