/*
 * Checks that SynqRayVisionAnalyzer reports a flash only for a frame whose optical change stands
 * out against a baseline captured from dark frames. Frames carry Stopwatch timestamps and are
 * built without running their constructors.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using LorriVel.Services.SynqRay.Vision;

namespace LorriVel.Tests;

public sealed class SynqRayVisionAnalyzerTests
{
    [Fact]
    public async Task WaitForFlash_FindsTheFlashAfterDarkFrames_AndNoneInDarkFramesAlone()
    {
        var analyzer = new SynqRayVisionAnalyzer();
        using var cameraCts = new CancellationTokenSource();
        // Feeds dark frames every 10 ms while the baseline is captured. The feed is then cancelled
        // and awaited, so none of its frames land among the timed ones.
        var camera = Task.Run(async () =>
        {
            while (!cameraCts.IsCancellationRequested) { analyzer.AddFrame(Frame(Stopwatch.GetTimestamp(), 0.1)); await Task.Delay(10); }
        });
        var baseline = await analyzer.CaptureBaselineAsync(TimeSpan.Zero, CancellationToken.None);
        cameraCts.Cancel();
        await camera;

        long start = Stopwatch.GetTimestamp();
        for (int i = 1; i <= 5; i++) analyzer.AddFrame(Frame(start + i * 1000, 0.1));
        // Five dark frames after start yield no flash within 100 ms.
        Assert.Null(await analyzer.WaitForFlashAsync(start, baseline, TimeSpan.FromMilliseconds(100), CancellationToken.None));

        analyzer.AddFrame(Frame(start + 6000, 60));
        var flash = await analyzer.WaitForFlashAsync(start, baseline, TimeSpan.FromSeconds(1), CancellationToken.None);
        // The frame with change score 60 is reported, identified by its own timestamp.
        Assert.Equal(start + 6000, flash?.TimestampTicks);
    }

    // The record's constructors name the WPF preview type, which does not load here. A frame is
    // made without them, its preview left null as on most camera frames.
    private static SynqRayVisionFrame Frame(long ticks, double change)
    {
        var frame = (SynqRayVisionFrame)RuntimeHelpers.GetUninitializedObject(typeof(SynqRayVisionFrame));
        typeof(SynqRayVisionFrame).GetProperty(nameof(frame.TimestampTicks))!.SetValue(frame, ticks);
        typeof(SynqRayVisionFrame).GetProperty(nameof(frame.OpticalChangeScore))!.SetValue(frame, change);
        return frame;
    }
}
