using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using LorriVel.Models;

namespace LorriVel.Services;

/// <summary>
/// Loads figure documents (.alsf, JSON) in the background and keeps them for the session.
/// </summary>
public sealed class FigureCacheService
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    private readonly ConcurrentDictionary<string, Task<AlsfDocument?>> _figures = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the loaded document, or null while it loads. The first request for a path queues
    /// the load and gets the callback once it finishes; a figure that cannot be read stays null
    /// and is not retried.
    /// </summary>
    public AlsfDocument? GetOrQueue(string? path, Action cacheCompleted)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (_figures.TryGetValue(path, out var load))
            return load.IsCompleted ? load.Result : null;

        var queued = new Task<AlsfDocument?>(() => Load(path));
        if (_figures.TryAdd(path, queued))
        {
            queued.ContinueWith(_ => cacheCompleted(), TaskScheduler.Default);
            queued.Start(TaskScheduler.Default);
        }
        return null;
    }

    /// <summary>
    /// Picks the frame shown at the elapsed clip time. A frame rate above zero gives every frame
    /// the same length, otherwise each frame's DurationMs counts. The timing scale stretches the
    /// figure's time (2 plays at half speed). Looping figures wrap; others hold their last frame.
    /// </summary>
    public static AlsfFrame? SelectFrame(AlsfDocument? document, double elapsedSeconds, double timingScale)
    {
        if (document is null || document.Frames.Count == 0) return null;
        var scale = timingScale > 0.001 ? timingScale : 1d;
        var elapsedMs = Math.Max(0, elapsedSeconds) * 1000d / scale;
        var durations = document.Frames
            .Select(frame => document.FrameRateFps > 0 ? 1000d / document.FrameRateFps : Math.Max(1, frame.DurationMs))
            .ToArray();
        if (document.Loop) elapsedMs %= durations.Sum();
        for (var index = 0; index < durations.Length; index++)
        {
            if (elapsedMs < durations[index]) return document.Frames[index];
            elapsedMs -= durations[index];
        }
        return document.Frames[^1];
    }

    private static AlsfDocument? Load(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<AlsfDocument>(stream, Options);
        }
        catch
        {
            return null;
        }
    }
}
