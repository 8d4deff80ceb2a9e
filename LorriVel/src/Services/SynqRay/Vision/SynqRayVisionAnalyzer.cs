/*
 * Keeps a bounded, time-stamped history of camera frames that others push in through AddFrame. Two
 * async calls poll that history. CaptureBaselineAsync measures resting optical change and derives
 * a trigger threshold. WaitForFlashAsync uses that threshold to find the first frame after a given
 * timestamp that counts as a flash. Baseline capture must therefore come before flash waiting, and
 * both depend on frames arriving while they poll. Timestamps are compared in Stopwatch ticks.
 */
using LorriVel.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LorriVel.Services.SynqRay.Vision;

/// Thread-safe temporal model of live grayscale/brightness changes delivered by the camera.
public sealed class SynqRayVisionAnalyzer
{
    /// <summary>
    /// Upper bound on stored frames. Older frames are dropped first, so long waits can only see
    /// recent history.
    /// </summary>
    private const int MaximumFrames = 2400;

    private readonly ConcurrentQueue<SynqRayVisionFrame> frames = new();

    public void AddFrame(SynqRayVisionFrame frame)
    {
        frames.Enqueue(frame);
        // The newest frame is added before trimming, so the oldest frames are the ones discarded.
        while (frames.Count > MaximumFrames && frames.TryDequeue(out _)) { }
    }

    public void Clear()
    {
        while (frames.TryDequeue(out _)) { }
    }

    public async Task<SynqRayVisionBaseline> CaptureBaselineAsync(TimeSpan duration, CancellationToken cancellationToken)
    {
        long start = Stopwatch.GetTimestamp();
        // The sampling window lasts at least 0.2 s. The hard deadline is at least 2.5 s, or the
        // window plus 1.5 s. With 1 s requested, sampling may stop after 1 s and must stop after
        // 2.5 s.
        long minimumEnd = start + (long)Math.Round(Math.Max(0.2, duration.TotalSeconds) * Stopwatch.Frequency);
        long deadline = start + (long)Math.Round(Math.Max(2.5, duration.TotalSeconds + 1.5) * Stopwatch.Frequency);
        SynqRayVisionFrame[] samples = Array.Empty<SynqRayVisionFrame>();

        while (Stopwatch.GetTimestamp() < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            long now = Stopwatch.GetTimestamp();
            samples = frames.Where(frame => frame.TimestampTicks >= start && frame.TimestampTicks <= now)
                .OrderBy(frame => frame.TimestampTicks)
                .ToArray();
            // Stops early only once the minimum time has passed and at least 6 frames were seen.
            // Otherwise it keeps polling every 20 ms until the deadline.
            if (now >= minimumEnd && samples.Length >= 6)
            {
                break;
            }

            await Task.Delay(20, cancellationToken).ConfigureAwait(false);
        }

        // The scores are sorted because Median reads from the middle positions and needs ordered
        // input.
        double[] differences = samples.Select(frame => frame.OpticalChangeScore).OrderBy(value => value).ToArray();
        // Reached after the deadline with too few frames. Four is the minimum here, although early
        // exit waits for six.
        if (differences.Length < 4)
        {
            throw new InvalidOperationException("Die Kamera liefert zu wenige Analysebilder für eine sichere Grundsignalmessung. Bitte Kamera- und Analyse-FPS prüfen.");
        }

        double median = Median(differences);
        double medianAbsoluteDeviation = Median(differences.Select(value => Math.Abs(value - median)).OrderBy(value => value).ToArray());
        // Example: a median of 0.2 and a MAD of 0.05 give margin max(0.45, max(0.5, 0.25)) = 0.5,
        // so the threshold is 0.7. The 0.45 floor keeps the threshold above a near-zero baseline.
        double threshold = median + Math.Max(0.45, Math.Max(medianAbsoluteDeviation * 10.0, median * 1.25));
        return new SynqRayVisionBaseline(median, medianAbsoluteDeviation, threshold, differences.Length);
    }

    public async Task<SynqRayVisionFlashDetection?> WaitForFlashAsync(
        long notBeforeTicks,
        SynqRayVisionBaseline baseline,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Each pass rescans the whole queue from notBeforeTicks onward, so a flash that arrived
        // before the call is still found.
        long deadline = Stopwatch.GetTimestamp() + (long)Math.Round(timeout.TotalSeconds * Stopwatch.Frequency);
        while (Stopwatch.GetTimestamp() < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SynqRayVisionFrame[] candidates = frames
                .Where(frame => frame.TimestampTicks >= notBeforeTicks)
                .OrderBy(frame => frame.TimestampTicks)
                .ToArray();

            for (int index = 0; index < candidates.Length; index++)
            {
                SynqRayVisionFrame candidate = candidates[index];
                if (candidate.OpticalChangeScore < baseline.TriggerThreshold)
                {
                    continue;
                }

                // One transient real-world frame change is too weak a signal. A single sufficiently
                // bright edge remains accepted; every other signal needs an immediate same-threshold
                // second frame so sensor noise cannot create a phase timestamp.
                bool singleFrameRiseEdge = candidate.OpticalChangeScore >= baseline.TriggerThreshold * 1.2;
                // The last candidate has no following frame, so it can qualify only through the
                // 1.2× edge. With a threshold of 0.7 that needs 0.84 or more.
                bool sustainedRise = index + 1 < candidates.Length && candidates[index + 1].OpticalChangeScore >= baseline.TriggerThreshold;
                if (singleFrameRiseEdge || sustainedRise)
                {
                    // Returns the earliest qualifying frame, so the reported timestamp is the
                    // start of the rise.
                    return new SynqRayVisionFlashDetection(candidate.TimestampTicks, candidate.OpticalChangeScore, baseline.TriggerThreshold);
                }
            }

            await Task.Delay(3, cancellationToken).ConfigureAwait(false);
        }

        // Null means no qualifying frame appeared before the timeout. Cancellation throws instead
        // of returning null.
        return null;
    }

    /// <summary>
    /// Expects values already in ascending order. An empty list gives 0. For {1, 3, 5, 9} the
    /// result is (3+5)/2 = 4.
    /// </summary>
    private static double Median(IReadOnlyList<double> sortedValues)
    {
        if (sortedValues.Count == 0)
        {
            return 0.0;
        }

        int middle = sortedValues.Count / 2;
        return sortedValues.Count % 2 == 0
            ? (sortedValues[middle - 1] + sortedValues[middle]) * 0.5
            : sortedValues[middle];
    }
}
