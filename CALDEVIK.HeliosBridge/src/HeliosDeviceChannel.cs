/*
 * Drives one Helios or IDN output from a background worker that keeps re-sending whatever frame is
 * current. Callers hand frames to Update, which either makes them current at once or queues them
 * by release time. The worker reads the current frame through GetSnapshot, which also promotes
 * queued frames once they are due. Both sides share the frame, rate, queue, enabled flag and
 * generation under _sync, and _wake cuts short the worker's idle wait. StopOutput blanks the frame
 * and drops the queue, and Dispose stops the worker and the device.
 */
using CALDEVIK.LumaxBridge.Protocol;
using System.IO;

namespace CALDEVIK.HeliosBridge;

/// <summary>
/// Dauerhafter Ausgabekanal für ein nummeriertes Helios-/IDN-Gerät.
/// WriteFrame wird nicht bei jeder Bildschirmnachricht direkt aufgerufen.
/// Diese Klasse speichert nur das jeweils neueste Bild, während ein eigener
/// Thread ständig genau dieses letzte Bild ausgibt. Alte ungesendete
/// Zwischenbilder werden dadurch nicht in eine Warteschlange angehängt.
/// </summary>
internal sealed class HeliosDeviceChannel : IDisposable
{
    private readonly HeliosNativeApi _api;
    private readonly HeliosDeviceInfo _device;
    private readonly BridgeLogger _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Signalled by Update, StopOutput and Dispose so an idle worker rechecks state before its 25
    /// ms timeout runs out.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;

    private BridgePoint20[] _latest = Array.Empty<BridgePoint20>();
    private readonly List<ScheduledFrame> _scheduled = new();
    private int _pps = 30000;
    /// <summary>
    /// Stamped onto each queued frame; GetSnapshot discards any frame whose stamp no longer
    /// matches, and StopOutput increments it.
    /// </summary>
    private int _generation;
    private bool _enabled;
    private bool _disposed;

    internal HeliosDeviceChannel(
        HeliosNativeApi api,
        HeliosDeviceInfo device,
        BridgeLogger logger)
    {
        _api = api;
        _device = device;
        _logger = logger;
        // The worker starts here, so it runs from construction until Dispose cancels _shutdown.
        _worker = Task.Run(WorkerAsync);
    }

    internal void Update(BridgePoint20[] points, int pps, long releaseAtMilliseconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Both the padding and the rate use pps clamped to 8000..MaximumPps, e.g. 120000 on a USB
        // device becomes 65535.
        var prepared = PreparePoints(points, Math.Clamp(
            pps,
            8000,
            _device.MaximumPps));
        var preparedPps = Math.Clamp(
            pps,
            8000,
            _device.MaximumPps);

        lock (_sync)
        {
            _enabled = true;
            // A release time more than 1 ms ahead of the monotonic clock queues the frame;
            // anything else, including past times, shows it immediately.
            if (releaseAtMilliseconds > Environment.TickCount64 + 1)
            {
                _scheduled.Add(new ScheduledFrame(
                    releaseAtMilliseconds,
                    prepared,
                    preparedPps,
                    _generation));
                _scheduled.Sort((left, right) =>
                    left.ReleaseAtMilliseconds.CompareTo(right.ReleaseAtMilliseconds));
                // Keeps only the eight entries at the end of the sorted list, which are the
                // latest release times; the earliest frames beyond that are dropped.
                if (_scheduled.Count > 8)
                    _scheduled.RemoveRange(0, _scheduled.Count - 8);
            }
            else
            {
                _latest = prepared;
                _pps = preparedPps;
                // An immediate frame also discards every queued frame, so none of them can later
                // replace it.
                _scheduled.Clear();
            }
        }
        // Set after leaving the lock so the worker can take _sync straight away.
        _wake.Set();
    }

    internal void StopOutput()
    {
        lock (_sync)
        {
            _enabled = false;
            _generation++;
            _scheduled.Clear();
            // An empty frame makes the worker stop the native output on its next pass.
            _latest = Array.Empty<BridgePoint20>();
        }
        _wake.Set();
    }

    private async Task WorkerAsync()
    {
        var outputWasActive = false;
        while (!_shutdown.IsCancellationRequested)
        {
            try
            {
                // Each pass reads state afresh, so the worker keeps rewriting the current frame
                // until it changes or output is stopped.
                var snapshot = GetSnapshot();
                if (!snapshot.Enabled || snapshot.Points.Length == 0)
                {
                    // The device is stopped only once, on the change from active to idle, not on
                    // every idle pass.
                    if (outputWasActive)
                    {
                        StopNativeSafely();
                        outputWasActive = false;
                    }
                    _wake.WaitOne(25);
                    continue;
                }

                var status = _api.GetStatus(_device.Index);
                if (status < 0)
                    throw new IOException($"GetStatus() meldet Fehler {status}.");
                // A status of 0 is treated as not ready: the worker polls again after 1 ms without
                // writing.
                if (status == 0)
                {
                    await Task.Delay(1, _shutdown.Token).ConfigureAwait(false);
                    continue;
                }

                if (_device.IsUsb)
                {
                    // The shutter is opened before every USB frame; a result of -1006 is not
                    // logged.
                    var shutter = _api.SetShutter(_device.Index, true);
                    if (shutter < 0 && shutter != -1006)
                        _logger.Write("WARN", $"Helios {_device.Index}: SetShutter meldet {shutter}.");
                }

                int frameStatus;
                if (_device.SupportsHighResolution)
                {
                    var highResolutionPoints = ConvertHighResolutionPoints(
                        snapshot.Points,
                        _device.MaximumPoints);
                    frameStatus = _api.WriteFrameHighResolution(
                        _device.Index,
                        snapshot.Pps,
                        highResolutionPoints);
                }
                else
                {
                    var standardPoints = ConvertStandardPoints(
                        snapshot.Points,
                        _device.MaximumPoints);
                    frameStatus = _api.WriteFrame(
                        _device.Index,
                        snapshot.Pps,
                        standardPoints);
                }
                if (frameStatus < 0)
                    throw new IOException($"WriteFrame() meldet Fehler {frameStatus}.");

                outputWasActive = true;
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // Any failure stops the device and closes its shutter, then the loop pauses 100 ms
                // and tries again; only cancellation during that pause ends the worker.
                _logger.Write("ERROR", $"{_device.Name}: {exception.Message}");
                StopNativeSafely();
                outputWasActive = false;
                try
                {
                    await Task.Delay(100, _shutdown.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        // Runs on every exit path of the loop so the device is left stopped.
        StopNativeSafely();
    }

    private Snapshot GetSnapshot()
    {
        lock (_sync)
        {
            var now = Environment.TickCount64;
            // Walks from the latest release time backwards, so the first due frame found is the
            // newest one due; it becomes current, and it and all earlier entries are removed while
            // later ones stay queued.
            for (var index = _scheduled.Count - 1; index >= 0; index--)
            {
                var frame = _scheduled[index];
                if (frame.Generation != _generation)
                {
                    _scheduled.RemoveAt(index);
                    continue;
                }

                if (frame.ReleaseAtMilliseconds <= now)
                {
                    _latest = frame.Points;
                    _pps = frame.Pps;
                    _scheduled.RemoveRange(0, index + 1);
                    break;
                }
            }

            return new Snapshot(_enabled, _latest, _pps);
        }
    }

    private readonly record struct Snapshot(
        bool Enabled,
        BridgePoint20[] Points,
        int Pps);

    private readonly record struct ScheduledFrame(
        long ReleaseAtMilliseconds,
        BridgePoint20[] Points,
        int Pps,
        int Generation);

    private BridgePoint20[] PreparePoints(BridgePoint20[] source, int pps)
    {
        // An empty or null source becomes a single point at 32768,32768 with every other value
        // zero.
        var hiddenPoint = new BridgePoint20(32768, 32768, 0, 0, 0, 0, 0, 0, 0, 0);
        BridgePoint20[] points = source is { Length: > 0 }
            ? [.. source]
            : [hiddenPoint];

        // Kurze Bilder werden durch zyklische Wiederholung der Punkte
        // auf mindestens einen Punkt pro 100 PPS aufgefüllt.
        var targetPoints = Math.Clamp(
            (int)Math.Ceiling(pps * 0.01),
            1,
            _device.MaximumPoints);
        // Example: at 30000 pps the target is 300, so a 120-point frame is cycled up to 300
        // points, while frames of 300 or more pass through unchanged.
        if (points.Length >= targetPoints)
            return points;

        var padded = new BridgePoint20[targetPoints];
        for (var index = 0; index < padded.Length; index++)
        {
            padded[index] = points[index % points.Length];
        }
        return padded;
    }

    private static HeliosPointHighResolution[] ConvertHighResolutionPoints(
        BridgePoint20[] source,
        int maximumPoints)
    {
        var selected = SelectPoints(source, maximumPoints);
        var converted = new HeliosPointHighResolution[selected.Length];
        for (var index = 0; index < converted.Length; index++)
        {
            var point = selected[index];
            converted[index] = new HeliosPointHighResolution
            {
                X = point.X,
                Y = point.Y,
                R = point.R,
                G = point.G,
                B = point.B
            };
        }
        return converted;
    }

    private static HeliosPoint[] ConvertStandardPoints(
        BridgePoint20[] source,
        int maximumPoints)
    {
        var selected = SelectPoints(source, maximumPoints);
        var converted = new HeliosPoint[selected.Length];
        for (var index = 0; index < converted.Length; index++)
        {
            var point = selected[index];
            converted[index] = new HeliosPoint
            {
                X = (ushort)(point.X >> 4),
                Y = (ushort)(point.Y >> 4),
                R = (byte)(point.R >> 8),
                G = (byte)(point.G >> 8),
                B = (byte)(point.B >> 8),
                I = (byte)(point.I >> 8)
            };
        }
        return converted;
    }

    private static BridgePoint20[] SelectPoints(BridgePoint20[] source, int maximumPoints)
    {
        var targetCount = Math.Min(source.Length, maximumPoints);
        if (source.Length <= maximumPoints)
            return source;

        var selected = new BridgePoint20[targetCount];
        // Frames within the limit are returned as they are; larger ones are thinned by even index
        // sampling, e.g. 10000 points at a 4095 limit use a step of about 2.44, taking indices 0,
        // 2, 4, 7 and so on.
        var ratio = source.Length / (double)targetCount;
        for (var index = 0; index < targetCount; index++)
        {
            selected[index] = source[Math.Min(
                source.Length - 1,
                (int)Math.Floor(index * ratio))];
        }
        return selected;
    }

    private void StopNativeSafely()
    {
        try
        {
            _api.Stop(_device.Index);
        }
        catch
        {
            // Das Stoppen ist ein Sicherheitsnetz; Fehler werden ignoriert.
        }

        // The shutter is closed only on USB devices, matching where the worker opens it.
        if (_device.IsUsb)
        {
            try
            {
                _api.SetShutter(_device.Index, false);
            }
            catch
            {
                // Das Schließen des Shutters ist ein Sicherheitsnetz; Fehler werden ignoriert.
            }
        }
    }

    public void Dispose()
    {
        // The early return makes repeated Dispose calls harmless.
        if (_disposed)
            return;
        _disposed = true;
        StopOutput();
        _shutdown.Cancel();
        _wake.Set();
        try
        {
            // Waits at most two seconds for the worker; if it has not finished by then, disposal
            // continues anyway.
            _worker.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Beenden darf nicht an einem hängenden USB-Treiber scheitern.
        }
        // The device is stopped once more here in case the worker had not yet reached its own
        // final stop.
        StopNativeSafely();
        _wake.Dispose();
        _shutdown.Dispose();
    }
}
