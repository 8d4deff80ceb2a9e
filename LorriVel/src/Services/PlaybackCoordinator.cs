/*
 * Tracks a show's playback position from a stopwatch plus a stored base offset, and mirrors that
 * position onto an optional audio player. Load sets the duration and opens the audio file if it
 * exists, so it must run before playback means anything. Play, Pause, Seek and Stop each adjust
 * the base offset and the clock together and then raise StateChanged. Audio errors are swallowed,
 * so playback carries on using the clock alone.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using LorriVel.Models;

namespace LorriVel.Services;

public sealed class PlaybackCoordinator : IDisposable
{
    private readonly Stopwatch _clock = new();
    private readonly MediaPlayer _audio = new();
    /// <summary>
    /// Position captured at the last Play, Pause, Seek or Stop; while playing, the stopwatch's
    /// elapsed time is added on top of it.
    /// </summary>
    private double _baseSeconds;
    private double _durationSeconds;
    private bool _audioReady;

    public bool IsPlaying { get; private set; }
    public double DurationSeconds => _durationSeconds;
    /// <summary>
    /// Example: base 10 s plus 2.5 s elapsed gives 12.5 s, clamped to the duration. Reaching the
    /// end does not clear IsPlaying; the value just stays at the duration.
    /// </summary>
    public double PositionSeconds => IsPlaying
        ? Math.Clamp(_baseSeconds + _clock.Elapsed.TotalSeconds, 0, _durationSeconds)
        : Math.Clamp(_baseSeconds, 0, _durationSeconds);

    public event EventHandler StateChanged;

    public void Load(AlssShowData show, string audioPath)
    {
        Stop();
        // The 0.1 s floor keeps the duration positive, so Play's guard passes even for an empty
        // timeline.
        _durationSeconds = Math.Max(0.1, show.Timeline.DurationSeconds);
        _audioReady = false;
        // Closes any previous audio first; if the new path is missing or fails to open,
        // _audioReady stays false and only the clock runs.
        _audio.Close();

        if (!string.IsNullOrWhiteSpace(audioPath) && File.Exists(audioPath))
        {
            try
            {
                _audio.Open(new Uri(audioPath, UriKind.Absolute));
                _audioReady = true;
            }
            catch
            {
                _audioReady = false;
            }
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Play()
    {
        if (IsPlaying || _durationSeconds <= 0) return;
        // Restarts from zero when at or within 10 ms of the end, e.g. duration 60 and base 59.995
        // gives 0.
        if (_baseSeconds >= _durationSeconds - 0.01) _baseSeconds = 0;

        _clock.Restart();
        IsPlaying = true;
        if (_audioReady)
        {
            try
            {
                // The audio is moved to the same base as the clock before it starts, so both begin
                // at one point.
                _audio.Position = TimeSpan.FromSeconds(_baseSeconds);
                _audio.Play();
            }
            catch
            {
            }
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Pause()
    {
        if (!IsPlaying) return;
        // Must read PositionSeconds before resetting the clock and clearing IsPlaying, otherwise
        // the elapsed time would be lost.
        _baseSeconds = PositionSeconds;
        _clock.Reset();
        IsPlaying = false;
        try { _audio.Pause(); }
        catch { }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        _clock.Reset();
        _baseSeconds = 0;
        IsPlaying = false;
        try
        {
            _audio.Stop();
            _audio.Position = TimeSpan.Zero;
        }
        catch
        {
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Seek(double seconds)
    {
        _baseSeconds = Math.Clamp(seconds, 0, _durationSeconds);
        // Restarting measures elapsed time from the new base; when paused, the clock stays reset.
        if (IsPlaying) _clock.Restart();
        if (_audioReady)
        {
            try { _audio.Position = TimeSpan.FromSeconds(_baseSeconds); }
            catch { }
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        Stop();
        _audio.Close();
    }

}
