/*
 * Drives one output device from a background worker while callers push frames from other threads.
 * Update either applies a frame at once or files it in a release-time-ordered schedule, and
 * StopOutput disables output. Both share _latest, _pps, _generation, _enabled and the schedule
 * under _sync, then signal _wake. The worker takes snapshots, which also promote due scheduled
 * frames. It opens the device and sends a black prime frame, then waits for a buffer change. After
 * that it sends a frame each time the device reports one, prefixing a blanked travel path whenever
 * the generation differs from the one last sent.
 */
using System.IO;

namespace CALDEVIK.LumaxBridge;

// Keeps one Lumax scanner/cable path alive for the complete studio session.
// Each channel has an independent SPStar handle, DAC buffer, latest frame, and
// worker thread. Several channels can therefore drive several laser cables
// simultaneously without sharing or rebuilding each other's frame data.
internal sealed class OutputDeviceChannel : IDisposable
{
    /// <summary>
    /// As the worker reads it, false means the status query failed, timeToWait is a remaining wait
    /// in milliseconds, and changed means the device is ready for the next frame.
    /// </summary>
    internal delegate bool BufferWaitDelegate(int handle, int timeoutMs, out int timeToWait, out bool changed);

    private readonly string _address;
    /// <summary>
    /// The handle these delegates take is the value returned by _open; any value &lt;= 0 is treated
    /// as "no device open".
    /// </summary>
    private readonly Func<int> _open;
    private readonly Func<int, Protocol.BridgePoint20[], int, bool> _send;
    private readonly BufferWaitDelegate _wait;
    private readonly Func<int, bool> _stop;
    private readonly Action<int> _close;
    /// <summary>
    /// Optional; when null every shutter step is skipped.
    /// </summary>
    private readonly Func<int, bool, bool>? _setShutter;
    private readonly BridgeLogger _logger;
    /// <summary>
    /// Guards the frame, PPS, generation, enabled flag, schedule, restart flag and update counters;
    /// _handle is instead swapped with Interlocked in CloseSafely.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Set by Update, StopOutput and Dispose so the worker's bounded waits return early.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;

    /// <summary>
    /// An empty array means no frame to send; Snapshot then returns false.
    /// </summary>
    private Protocol.BridgePoint20[] _latest = Array.Empty<Protocol.BridgePoint20>();
    private readonly List<ScheduledFrame> _scheduledFrames = new();
    private int _pps = 30000;
    private bool _enabled;
    /// <summary>
    /// Incremented on a geometry or PPS change and on stop; the worker compares it with the
    /// generation it last sent to decide whether a travel prefix is needed.
    /// </summary>
    private int _generation;
    private int _handle;
    private bool _shutterOpen;
    /// <summary>
    /// Set when PPS changes during running output; the worker consumes it and reopens the device.
    /// </summary>
    private bool _restartForPpsChange;
    private long _updateCalls;
    private DateTime _lastUpdateLogUtc;
    private bool _disposed;

    internal OutputDeviceChannel(
        string address,
        Func<int> open,
        Func<int, Protocol.BridgePoint20[], int, bool> send,
        BufferWaitDelegate wait,
        Func<int, bool> stop,
        Action<int> close,
        Func<int, bool, bool>? setShutter,
        BridgeLogger logger)
    {
        _address = address;
        _open = open;
        _send = send;
        _wait = wait;
        _stop = stop;
        _close = close;
        _setShutter = setShutter;
        _logger = logger;
        // The worker starts immediately but stays idle, with the device closed, until the first
        // Update enables output.
        _worker = Task.Run(RunAsync);
    }

    internal void Update(Protocol.BridgePoint20[] points, int pps, long releaseAtMonotonicMilliseconds)
    {
        lock (_sync)
        {
            // An empty frame becomes one blanked point at the centre of the 0..65535 range, so
            // Snapshot still reports a frame to send.
            var nextFrame = points.Length == 0
                ? new[] { new Protocol.BridgePoint20(32768, 32768, 0, 0, 0, 0, 0, 0, 0, 0) }
                : points;
            // For example, 5000 becomes 8000 and 100000 becomes 80000.
            var nextPps = Math.Clamp(pps, 8000, 80000);
            var nowMonotonicMilliseconds = Environment.TickCount64;

            _enabled = true;
            // Unix timestamps are epoch-based and Environment.TickCount64 has an
            // arbitrary origin, so the two clocks are not comparable. Only a
            // non-zero release time that is already in this process's future is
            // staged. Older polygon exit/entry actions are just history and are
            // applied immediately instead of building an unbounded timeline.
            if (releaseAtMonotonicMilliseconds <= nowMonotonicMilliseconds + 1)
            {
                // A zero or negative release time always lands here; with now = 1000, a release of
                // 1001 is applied at once while 1002 is scheduled.
                ApplyFrameLocked(nextFrame, nextPps);
            }
            else
            {
                InsertScheduledFrameLocked(new ScheduledFrame(
                    releaseAtMonotonicMilliseconds,
                    nextFrame,
                    nextPps));
            }

            _updateCalls++;
            var now = DateTime.UtcNow;
            // Logs the first three updates, then at most one per second.
            if (_updateCalls <= 3 || now - _lastUpdateLogUtc >= TimeSpan.FromSeconds(1))
            {
                _lastUpdateLogUtc = now;
                var releaseInMilliseconds = releaseAtMonotonicMilliseconds <= 0
                    ? 0
                    : Math.Max(0, releaseAtMonotonicMilliseconds - nowMonotonicMilliseconds);
                _logger.Write("CHANNEL", $"Update #{_updateCalls} for '{_address}': Points={nextFrame.Length}; PPS={nextPps}; " +
                                        $"ReleaseIn={releaseInMilliseconds:N1} ms; Scheduled={_scheduledFrames.Count}; Generation={_generation}; Enabled={_enabled}.");
            }
        }

        // Signalled after the lock is released so the woken worker sees the published state.
        _wake.Set();
    }

    internal void StopOutput()
    {
        lock (_sync)
        {
            _enabled = false;
            _scheduledFrames.Clear();
            _latest = Array.Empty<Protocol.BridgePoint20>();
            _restartForPpsChange = false;
            // Bumping the generation makes any later frame count as new, so it gets a travel
            // prefix; the worker sees _enabled false and closes the device.
            _generation++;
        }

        _wake.Set();
    }

    private async Task RunAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            // Snapshot promotes due scheduled frames, so the schedule advances on every pass, even
            // before a frame exists.
            var hasSnapshot = Snapshot(out var points, out var pps, out _, out var enabled);
            if (!enabled)
            {
                // While disabled the device is kept closed and the worker polls every 250 ms or on
                // a wake-up.
                CloseSafely();
                _wake.WaitOne(250);
                continue;
            }

            if (!hasSnapshot)
            {
                // Enabled, but only future scheduled frames exist: sleep until the next release,
                // at most 20 ms.
                _wake.WaitOne(GetWaitUntilNextScheduledFrameMilliseconds());
                continue;
            }

            try
            {
                EnsureOpen();
                EnsureShutter(open: true);

                // The prime ends blanked at the first point of this snapshot's frame, giving a
                // known position before visible output.
                var blackPrime = BuildBlackPrimeFrame(points[0], pps);
                if (!_send(_handle, blackPrime, pps))
                    throw new IOException("The black prime frame was rejected by " + _address + ".");
                _logger.Write("CHANNEL", $"Black prime accepted by '{_address}': Handle={_handle}; Points={blackPrime.Length}; PPS={pps}.");
                // False means output was disabled or shutdown began, so the outer loop
                // re-evaluates; a status failure or the 3 s timeout throws to the catch below.
                if (!WaitForPrimeBufferOrThrow()) continue;
                _logger.Write("CHANNEL", $"Prime buffer change confirmed by '{_address}'.");

                // Re-read because the frame may have changed while priming; sentGeneration starts
                // from this snapshot.
                if (!Snapshot(out points, out pps, out var sentGeneration, out enabled) || !enabled) continue;
                // If the frame is unchanged, its first point matches the prime's final position
                // and no travel points are added.
                var first = BuildContinuousTransition(points, blackPrime[^1]);
                if (!_send(_handle, first, pps))
                    throw new IOException("The first visible frame was rejected by " + _address + ".");
                _logger.Write("CHANNEL", $"First visible frame accepted by '{_address}': Points={first.Length}; PPS={pps}.");

                // Track the actually transmitted terminal point.  Intermediate
                // scheduler updates must not become the reference, otherwise
                // changing the target frame multiple times during a cut can
                // suppress one or more segments between two coincidentally
                // equal sampled points.
                var lastSentPoint = first[^1];

                while (!_shutdown.IsCancellationRequested)
                {
                    // Breaking back to the outer loop means any resumed output is primed again.
                    if (!Snapshot(out points, out pps, out var generation, out enabled) || !enabled) break;

                    if (ConsumePpsRestartRequest())
                    {
                        _logger.Write("CHANNEL", $"Reopening '{_address}' for changed scanner PPS={_pps}.");
                        CloseSafely();
                        // The outer loop then reopens the device and primes at the new PPS.
                        break;
                    }

                    // Every scanner uses the same non-blocking completion model:
                    // return the remaining saturated wait immediately, then open only
                    // one frame when this device completes a hardware buffer change.
                    // A given device cannot receive another frame before its change.
                    if (!_wait(_handle, 100, out var waitMs, out var changed))
                        throw new IOException("Buffer status failed for " + _address + ".");

                    if (changed)
                    {
                        if (!Snapshot(out points, out pps, out generation, out enabled) || !enabled) break;
                        // An unchanged generation resends the same points as they are; a new one
                        // gets blanked travel from the last point actually sent.
                        var outgoing = generation == sentGeneration
                            ? points
                            : BuildContinuousTransition(points, lastSentPoint);
                        if (!_send(_handle, outgoing, pps))
                            throw new IOException("A frame was rejected by " + _address + ".");
                        lastSentPoint = outgoing[^1];
                        sentGeneration = generation;
                    }
                    else if (waitMs > 0)
                    {
                        // The bounded event wait keeps Stop/new-frame wake-ups immediate.
                        _wake.WaitOne(Math.Clamp(waitMs, 1, 20));
                    }
                    else
                    {
                        // No change and no wait reported: yield 1 ms; a shutdown cancels this
                        // delay and lands in the OperationCanceledException handler.
                        await Task.Delay(1, _shutdown.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Leaves the loop; the final CloseSafely below releases the device.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure closes the handle so the next pass reopens it, after a 250 ms
                // back-off that shutdown can cut short.
                _logger.Write("ERROR", $"Output channel {_address}: {ex.Message}");
                CloseSafely();
                try { await Task.Delay(250, _shutdown.Token).ConfigureAwait(false); }
                catch { /* Cancellation requested shutdown. */ }
            }
        }

        // Runs once the loop ends, so the device is closed when the worker exits.
        CloseSafely();
    }

    /// <summary>
    /// Polls for up to 3000 ms: true on a buffer change, false if disabled or shutting down, and a
    /// TimeoutException otherwise.
    /// </summary>
    private bool WaitForPrimeBufferOrThrow()
    {
        var deadline = Environment.TickCount64 + 3000;
        while (!_shutdown.IsCancellationRequested && Environment.TickCount64 < deadline)
        {
            if (!Snapshot(out _, out _, out _, out var enabled) || !enabled) return false;
            if (!_wait(_handle, 100, out var waitMs, out var changed))
                throw new IOException("Buffer status failed during black positioning for " + _address + ".");
            if (changed) return true;
            // The official driver can saturate even a just-primed DAC. Retaining
            // that value as a throttle means waiting for it to drain instead of
            // fixed-sleeping past the just-created hardware buffer edge.
            _wake.WaitOne(Math.Clamp(waitMs, 1, 20));
        }

        if (_shutdown.IsCancellationRequested) return false;
        throw new TimeoutException("No buffer change followed the black positioning frame for " + _address + ".");
    }

    // This black preamble creates a later buffer change so the real first
    // frame can use the same continuity transition as updates.
    private static Protocol.BridgePoint20[] BuildBlackPrimeFrame(Protocol.BridgePoint20 target, int pps)
    {
        // At 30000 PPS: hold = 60 and tail = 90 points; at 8000 PPS the minimums give 16 and 24.
        var hold = Math.Clamp((int)Math.Ceiling(pps * 0.002), 16, 256);
        var tail = Math.Clamp((int)Math.Ceiling(pps * 0.003), 24, 384);
        var deltaX = (double)target.X - 32768;
        var deltaY = (double)target.Y - 32768;
        // One step per 512 units of distance; a target at (65535, 32768) gives deltaX 32767, and
        // 32767 / 512 = 63.998 rounds up to 64 steps.
        var travel = Math.Clamp((int)Math.Ceiling(Math.Sqrt(deltaX * deltaX + deltaY * deltaY) / 512.0), 1, 256);
        var frame = new List<Protocol.BridgePoint20>(hold + travel + tail);

        // Resetting to the neutral point on every prime lets the DAC establish
        // a known edge.
        for (var index = 0; index < hold; index++)
            frame.Add(new Protocol.BridgePoint20(32768, 32768, 0, 0, 0, 0, 0, 0, 0, 0));

        // Steps run 1..travel, so the last travel point lands exactly on the target.
        for (var step = 1; step <= travel; step++)
        {
            var amount = step / (double)travel;
            var x = (ushort)Math.Clamp(Math.Round(32768.0 + deltaX * amount), 0, 65535);
            var y = (ushort)Math.Clamp(Math.Round(32768.0 + deltaY * amount), 0, 65535);
            frame.Add(new Protocol.BridgePoint20(x, y, 0, 0, 0, 0, 0, 0, 0, 0));
        }

        // The tail dwells blanked on the target, so the prime's final point matches the frame's
        // first position.
        var blackTarget = AsBlack(target);
        for (var index = 0; index < tail; index++) frame.Add(blackTarget);
        return frame.ToArray();
    }

    private static Protocol.BridgePoint20[] BuildContinuousTransition(
        Protocol.BridgePoint20[] frame, Protocol.BridgePoint20 previousFinalPoint)
    {
        if (frame.Length == 0) return frame;
        var target = AsBlack(frame[0]);
        // Returns the frame unchanged when it already starts where the last frame ended; colour is
        // ignored here.
        if (previousFinalPoint.X == target.X && previousFinalPoint.Y == target.Y) return frame;

        // Travel is only added while the result stays under 10000 points; a frame of 10000 points
        // or more is sent without it.
        var transitionPoints = Math.Max(0, 10000 - frame.Length);
        if (transitionPoints == 0) return frame;

        var deltaX = (double)target.X - previousFinalPoint.X;
        var deltaY = (double)target.Y - previousFinalPoint.Y;
        var steps = Math.Clamp((int)Math.Ceiling(Math.Sqrt(deltaX * deltaX + deltaY * deltaY) / 512.0),
            1, Math.Min(256, transitionPoints));
        var output = new Protocol.BridgePoint20[steps + frame.Length];
        var previous = AsBlack(previousFinalPoint);
        // Step 0 repeats the previous final point blanked, and the target is reached by the
        // frame's own first point.
        for (var step = 0; step < steps; step++)
        {
            var amount = step / (double)steps;
            var x = (ushort)Math.Clamp(Math.Round(previous.X + deltaX * amount), 0, 65535);
            var y = (ushort)Math.Clamp(Math.Round(previous.Y + deltaY * amount), 0, 65535);
            output[step] = new Protocol.BridgePoint20(x, y, 0, 0, 0, 0, 0, 0, 0, 0);
        }
        Array.Copy(frame, 0, output, steps, frame.Length);
        return output;
    }

    private static Protocol.BridgePoint20 AsBlack(Protocol.BridgePoint20 point) =>
        new(point.X, point.Y, 0, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Test-and-clear under the lock, so each restart request is honoured once.
    /// </summary>
    private bool ConsumePpsRestartRequest()
    {
        lock (_sync)
        {
            if (!_restartForPpsChange) return false;
            _restartForPpsChange = false;
            return true;
        }
    }

    /// <summary>
    /// Compares every field point by point; identical frames therefore do not bump the generation.
    /// </summary>
    private static bool FramesEqual(Protocol.BridgePoint20[] left, Protocol.BridgePoint20[] right)
    {
        if (left == right) return true; // The common static-frame output path.
        if (left.Length != right.Length) return false;
        for (var index = 0; index < left.Length; index++)
        {
            var a = left[index];
            var b = right[index];
            if (a.X != b.X || a.Y != b.Y || a.R != b.R || a.G != b.G || a.B != b.B
                || a.I != b.I || a.U1 != b.U1 || a.U2 != b.U2 || a.U3 != b.U3 || a.U4 != b.U4)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true only when a frame exists; promotion happens first, so callers see any frame
    /// that is already due.
    /// </summary>
    private bool Snapshot(out Protocol.BridgePoint20[] points, out int pps, out int generation, out bool enabled)
    {
        lock (_sync)
        {
            PromoteDueFramesLocked(Environment.TickCount64);
            points = _latest;
            pps = _pps;
            generation = _generation;
            enabled = _enabled;
            return points.Length > 0;
        }
    }

    private void ApplyFrameLocked(Protocol.BridgePoint20[] nextFrame, int nextPps)
    {
        var geometryChanged = !FramesEqual(_latest, nextFrame);
        var ppsChanged = nextPps != _pps;
        // A restart is requested only when output is enabled and a frame was already active; the
        // first PPS sets up the prime without reopening.
        if (_enabled && ppsChanged && _latest.Length > 0) _restartForPpsChange = true;
        _latest = nextFrame;
        _pps = nextPps;
        // Resending an identical frame keeps the generation, so the worker streams it without a
        // travel prefix.
        if (geometryChanged || ppsChanged) _generation++;
    }

    private void InsertScheduledFrameLocked(ScheduledFrame frame)
    {
        var index = _scheduledFrames.BinarySearch(frame, ScheduledFrameComparer.Instance);
        // A negative result is the bitwise complement of the insertion point that keeps the list
        // sorted by release time.
        if (index < 0) index = ~index;
        _scheduledFrames.Insert(index, frame);
        // Beyond 64 entries the earliest-release frames are dropped.
        while (_scheduledFrames.Count > 64)
            _scheduledFrames.RemoveAt(0);
    }

    /// <summary>
    /// Example: frames due at 100, 110 and 120 with now = 115 gives two due frames; 110 is applied,
    /// 100 is dropped and 120 stays scheduled.
    /// </summary>
    private void PromoteDueFramesLocked(long nowMonotonicMilliseconds)
    {
        var dueFrames = 0;
        while (dueFrames < _scheduledFrames.Count &&
               _scheduledFrames[dueFrames].ReleaseAtMonotonicMilliseconds <= nowMonotonicMilliseconds)
        {
            dueFrames++;
        }

        if (dueFrames == 0) return;

        // Several stale frames may have been overtaken after a slow send. The
        // newest due frame is the only useful live output.
        var frameToShow = _scheduledFrames[dueFrames - 1];
        _scheduledFrames.RemoveRange(0, dueFrames);
        ApplyFrameLocked(frameToShow.Points, frameToShow.Pps);
    }

    /// <summary>
    /// Returns 250 ms when disabled or nothing is scheduled, 1 ms when a release is overdue, and
    /// otherwise the remaining delay clamped to 1..20 ms.
    /// </summary>
    private int GetWaitUntilNextScheduledFrameMilliseconds()
    {
        lock (_sync)
        {
            if (!_enabled || _scheduledFrames.Count == 0) return 250;
            var delay = _scheduledFrames[0].ReleaseAtMonotonicMilliseconds - Environment.TickCount64;
            if (delay <= 0) return 1;
            return Math.Clamp((int)Math.Min(int.MaxValue, delay), 1, 20);
        }
    }


    private void EnsureOpen()
    {
        if (_handle > 0) return;
        _handle = _open();
        if (_handle <= 0) throw new IOException("Could not open " + _address + ".");
        // Stop is issued right after opening; any exception from it is ignored.
        try { _stop(_handle); } catch { /* Some firmware paths ignore Stop. The reset transition still zeros. */ }
    }

    private void EnsureShutter(bool open)
    {
        // Does nothing without a shutter delegate or open handle, or when the shutter is already
        // in the requested state; a refusal throws to the worker's error handler.
        if (_setShutter is null || _handle <= 0 || _shutterOpen == open) return;
        if (!_setShutter(_handle, open))
            throw new IOException($"Could not set shutter={open} for {_address}.");
        _shutterOpen = open;
    }

    private void CloseSafely()
    {
        // The exchange lets only one caller, worker or Dispose, obtain and release a given handle.
        var handle = Interlocked.Exchange(ref _handle, 0);
        if (handle <= 0) return;
        try { _stop(handle); } catch { /* Already closed externally. */ }
        if (_setShutter is not null)
        {
            try { _setShutter(handle, false); } catch { /* Stop already halts output. */ }
        }
        _shutterOpen = false;
        try { _close(handle); } catch { /* The DLL was unloaded or the hardware disappeared. */ }
    }

    /// <summary>
    /// Order matters: stop output, cancel the worker, wake it, wait up to 2 s, close the device,
    /// then dispose the event and token source.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { StopOutput(); } catch { }
        try { _shutdown.Cancel(); } catch { }
        _wake.Set();
        try { _worker.Wait(TimeSpan.FromSeconds(2)); } catch { }
        CloseSafely();
        _wake.Dispose();
        _shutdown.Dispose();
    }

    private sealed record ScheduledFrame(
        long ReleaseAtMonotonicMilliseconds,
        Protocol.BridgePoint20[] Points,
        int Pps);

    private sealed class ScheduledFrameComparer : IComparer<ScheduledFrame>
    {
        internal static ScheduledFrameComparer Instance { get; } = new();

        /// <summary>
        /// Nulls sort first; otherwise frames order by release time alone.
        /// </summary>
        public int Compare(ScheduledFrame? left, ScheduledFrame? right)
        {
            if (ReferenceEquals(left, right)) return 0;
            if (left is null) return -1;
            if (right is null) return 1;
            return left.ReleaseAtMonotonicMilliseconds.CompareTo(right.ReleaseAtMonotonicMilliseconds);
        }
    }
}
