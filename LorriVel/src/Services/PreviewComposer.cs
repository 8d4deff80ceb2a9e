/*
 * Builds a per-laser preview snapshot for a given playback time. SetShow must run first: it
 * indexes the timeline's figure clips by projector and its automation points by projector, track
 * and sub-track, all sorted by time. Compose picks the clips active at the time and resolves each
 * figure through ShowAssetResolver and FigureCacheService. It reads the automation curves with
 * linear interpolation to get transform and colour values, and fades overlapping clips on the same
 * track into each other. Network statuses are passed through unchanged.
 */
using System.IO;
using LorriVel.Models;

namespace LorriVel.Services;

public sealed class PreviewComposer
{
    private readonly ShowAssetResolver _assets;
    private readonly FigureCacheService _figures;
    /// <summary>
    /// Figure clips per projector, without automation-only clips, sorted by start time after
    /// SetShow.
    /// </summary>
    private readonly Dictionary<int, List<AlssTimelineEvent>> _eventsByLaser = new();
    /// <summary>
    /// The track part of the key is clamped to 0–3 and the sub-track part to 0–31; each list is
    /// sorted by time.
    /// </summary>
    private readonly Dictionary<(int Laser, int Track, int SubTrack), List<AlssAutomationPoint>> _automation = new();
    private IReadOnlyList<LaserNetworkStatus> _network = Array.Empty<LaserNetworkStatus>();

    public PreviewComposer(ShowAssetResolver assets, FigureCacheService figures)
    {
        _assets = assets;
        _figures = figures;
    }

    public void SetShow(AlssShowData show)
    {
        _eventsByLaser.Clear();
        _automation.Clear();
        foreach (var clip in show.Timeline.Events)
        {
            // Projector indexes outside 0–49 are ignored entirely.
            if (clip.ProjectorIndex is < 0 or >= 50) continue;
            if (!clip.IsAutomationOnly)
            {
                if (!_eventsByLaser.TryGetValue(clip.ProjectorIndex, out var clips))
                    _eventsByLaser[clip.ProjectorIndex] = clips = new();
                clips.Add(clip);
            }

            // Automation-only clips still contribute their points, even though they are not drawn
            // as figures.
            foreach (var point in clip.AutomationPoints ?? new())
            {
                var track = Math.Clamp(point.MainTrackIndex, 0, 3);
                var sub = Math.Clamp(point.SubTrackIndex, 0, 31);
                var key = (clip.ProjectorIndex, track, sub);
                if (!_automation.TryGetValue(key, out var points))
                    _automation[key] = points = new();
                points.Add(point);
            }
        }

        // Sorting is required because FindAtOrBefore does a binary search that assumes ascending
        // times.
        foreach (var list in _eventsByLaser.Values)
            list.Sort((a, b) => a.TimeSeconds.CompareTo(b.TimeSeconds));
        foreach (var list in _automation.Values)
            list.Sort((a, b) => a.TimeSeconds.CompareTo(b.TimeSeconds));
    }

    public void SetNetworkStatuses(IReadOnlyList<LaserNetworkStatus> statuses) => _network = statuses;

    public LaserPreviewSnapshot Compose(AlssShowData show, double positionSeconds, Action cacheCompleted)
    {
        var figures = new Dictionary<int, IReadOnlyList<ActiveFigurePreview>>();
        for (var laser = 0; laser < show.EffectiveLaserCount; laser++)
        {
            if (!_eventsByLaser.TryGetValue(laser, out var clips) || clips.Count == 0)
                continue;

            // A clip is active from its start (inclusive) to its end (exclusive); the order puts
            // lower tracks first.
            var active = clips
                .Where(e => positionSeconds >= e.TimeSeconds && positionSeconds < e.EndSeconds)
                .OrderBy(e => e.TrackIndex)
                .ThenBy(e => e.TimeSeconds)
                .ToList();

            if (active.Count == 0) continue;

            var weightsByClip = BuildCrossfadeWeights(active, positionSeconds);
            var list = new List<ActiveFigurePreview>(active.Count);
            foreach (var item in active)
            {
                var path = _assets.ResolveFigure(item);
                // The document can be null; this is recorded in the snapshot as the doc != null
                // flag.
                var doc = _figures.GetOrQueue(path, cacheCompleted);
                var frame = FigureCacheService.SelectFrame(doc, positionSeconds - item.TimeSeconds, item.ShwTimingScale);
                // Sub-tracks 1, 2, 3, 4, 12 and 13 feed the transform. The default 127 normalizes
                // to 0, so a missing curve leaves the figure unchanged.
                var translationX = NormalizeBipolar(Evaluate(item.ProjectorIndex, item.TrackIndex, 1, positionSeconds, 127));
                var rotation = NormalizeBipolar(Evaluate(item.ProjectorIndex, item.TrackIndex, 2, positionSeconds, 127));
                var scaleX = NormalizeBipolar(Evaluate(item.ProjectorIndex, item.TrackIndex, 3, positionSeconds, 127));
                var scaleY = NormalizeBipolar(Evaluate(item.ProjectorIndex, item.TrackIndex, 4, positionSeconds, 127));
                var perspectiveY = NormalizeBipolar(Evaluate(item.ProjectorIndex, item.TrackIndex, 12, positionSeconds, 127));
                var perspectiveX = NormalizeBipolar(Evaluate(item.ProjectorIndex, item.TrackIndex, 13, positionSeconds, 127));
                // Clips outside any overlap keep full opacity.
                var opacity = weightsByClip.TryGetValue(item, out var crossfadeOpacity) ? crossfadeOpacity : 1d;
                // Example scale: FigureScale 0 falls back to 1, and a sub-track 1 value of 255
                // gives 1 + 1 = 2. Rotation spans ±180 and the perspective values span ±420 and
                // ±300. The colour sub-tracks 5–7 default to 255, which gives 1.0.
                list.Add(new ActiveFigurePreview(
                    item.FigureFile ?? Path.GetFileName(item.FigureFullPath) ?? "Figur",
                    path,
                    frame,
                    doc != null,
                    opacity,
                    item.TrackIndex,
                    Math.Clamp((item.FigureScale > 0.001 ? item.FigureScale : 1d) * Math.Clamp(1d + translationX, 0.05, 4d), 0.05, 10),
                    rotation * 180d,
                    Math.Clamp(1d + scaleX, 0.05, 3d),
                    Math.Clamp(1d + scaleY, 0.05, 3d),
                    perspectiveY * 420d,
                    perspectiveX * 300d,
                    EvaluateRgbForClip(item, 5, positionSeconds) / 255d,
                    EvaluateRgbForClip(item, 6, positionSeconds) / 255d,
                    EvaluateRgbForClip(item, 7, positionSeconds) / 255d));
            }
            figures[laser] = list;
        }

        return new LaserPreviewSnapshot
        {
            LaserCount = show.EffectiveLaserCount,
            FiguresByLaser = figures,
            NetworkStatuses = _network
        };
    }

    /// <summary>
    /// Finds the last point at or before the time and interpolates linearly towards the next one.
    /// Example: points (1 s, 0) and (3 s, 200) at 2 s give progress 0.5 and a value of 100. Before
    /// the first point the default is returned; after the last point its value holds.
    /// </summary>
    private int Evaluate(int laser, int track, int subTrack, double time, int defaultValue)
    {
        if (!_automation.TryGetValue((laser, Math.Clamp(track, 0, 3), subTrack), out var points) || points.Count == 0)
            return defaultValue;
        var index = FindAtOrBefore(points, time);
        if (index < 0) return defaultValue;
        var left = points[index];
        var value = left.Value;
        var next = index + 1;
        if (next < points.Count)
        {
            var right = points[next];
            // Points less than 0.1 ms apart act as a step, which avoids dividing by a near-zero
            // span.
            if (right.TimeSeconds > left.TimeSeconds + 0.0001)
            {
                var progress = Math.Clamp((time - left.TimeSeconds) / (right.TimeSeconds - left.TimeSeconds), 0, 1);
                value = (int)Math.Round(left.Value + ((right.Value - left.Value) * progress));
            }
        }
        return Math.Clamp(value, 0, 255);
    }

    /// <summary>
    /// Like Evaluate, but limited to the clip's own span: time is clamped to the clip, and
    /// interpolation uses the next point only if it lies within the clip's end. With no usable
    /// point the result is 255 (full channel).
    /// </summary>
    private int EvaluateRgbForClip(AlssTimelineEvent clip, int subTrack, double time)
    {
        if (!_automation.TryGetValue((clip.ProjectorIndex, Math.Clamp(clip.TrackIndex, 0, 3), subTrack), out var points) || points.Count == 0)
            return 255;
        var local = Math.Clamp(time, clip.TimeSeconds, clip.EndSeconds);
        var index = FindAtOrBefore(points, local);
        // A point earlier than the clip's start belongs to an earlier clip on the same track, so
        // its colour is not inherited.
        if (index < 0 || points[index].TimeSeconds < clip.TimeSeconds - 0.0001) return 255;
        var left = points[index];
        var value = left.Value;
        var next = index + 1;
        if (next < points.Count)
        {
            var right = points[next];
            if (right.TimeSeconds <= clip.EndSeconds + 0.0001 && right.TimeSeconds > left.TimeSeconds + 0.0001)
            {
                var progress = Math.Clamp((local - left.TimeSeconds) / (right.TimeSeconds - left.TimeSeconds), 0, 1);
                value = (int)Math.Round(left.Value + ((right.Value - left.Value) * progress));
            }
        }
        return Math.Clamp(value, 0, 255);
    }

    /// <summary>
    /// Binary search for the index of the last point whose time is no later than time plus 0.1 ms.
    /// It returns -1 for an empty list or when every point is later; with equal times it returns
    /// the last of them.
    /// </summary>
    private static int FindAtOrBefore(List<AlssAutomationPoint> points, double time)
    {
        var low = 0;
        var high = points.Count - 1;
        var result = -1;
        while (low <= high)
        {
            var mid = low + ((high - low) / 2);
            if (points[mid].TimeSeconds <= time + 0.0001)
            {
                result = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }
        return result;
    }

    /// <summary>
    /// Maps 0–255 to −1..1 around 127: 0 gives −1, 127 gives 0 and 254 gives 1. 255 would give
    /// about 1.008, so it is clamped to 1.
    /// </summary>
    private static double NormalizeBipolar(int value)
        => Math.Clamp((value - 127d) / 127d, -1d, 1d);

    /// <summary>
    /// Groups clips by track and orders each group by start, then by duration. For each
    /// neighbouring pair that overlaps by more than 1 ms, the earlier clip fades from 1 to 0 and
    /// the later from 0 to 1 across the overlap. Example: clips 0–4 s and 3–6 s at 3.5 s give
    /// progress 0.5, so both weigh 0.5.
    /// </summary>
    private static Dictionary<AlssTimelineEvent, double> BuildCrossfadeWeights(IReadOnlyList<AlssTimelineEvent> events, double timeSeconds)
    {
        // Distinct avoids ToDictionary throwing on a clip listed twice.
        var weights = events.Distinct().ToDictionary(item => item, _ => 1d);
        var localTime = Math.Max(0, timeSeconds);

        foreach (var group in events.GroupBy(item => Math.Max(0, item.TrackIndex)))
        {
            var ordered = group
                .OrderBy(item => Math.Max(0, item.TimeSeconds))
                .ThenBy(item => Math.Max(0.05, item.DurationSeconds))
                .ToList();

            for (var index = 0; index < ordered.Count - 1; index++)
            {
                var from = ordered[index];
                var to = ordered[index + 1];
                var fromStart = Math.Max(0, from.TimeSeconds);
                var toStart = Math.Max(0, to.TimeSeconds);
                var fromEnd = fromStart + Math.Max(0.05, from.DurationSeconds);
                var toEnd = toStart + Math.Max(0.05, to.DurationSeconds);
                var overlapStart = Math.Max(fromStart, toStart);
                var overlapEnd = Math.Min(fromEnd, toEnd);
                var overlap = overlapEnd - overlapStart;
                if (overlap <= 0.001 || localTime < overlapStart - 0.0001 || localTime > overlapEnd + 0.0001)
                    continue;

                var progress = Math.Clamp((localTime - overlapStart) / overlap, 0, 1);
                // Min keeps the lowest weight when a clip sits in two overlapping pairs.
                weights[from] = Math.Min(weights[from], 1 - progress);
                weights[to] = Math.Min(weights[to], progress);
            }
        }

        return weights;
    }
}
