/*
 * Drives laser DAC hardware through a bridge router, and switches between live show output,
 * calibration/test output, SynqRay Vision measurement pulses and blackout. Show frames and stop
 * requests go through a small bounded channel that a single background worker drains. Calibration
 * and Vision work runs as separate async tasks. Every path that touches the bridges first takes
 * the one-slot `_outputIoGate`, so only one bridge call sequence is in flight at a time. Mode
 * state is kept under `_stateLock`. Each mode change bumps `_modeGeneration`, and each calibration
 * submit bumps `_calibrationRevision`, so queued or pending work that captured older values drops
 * itself instead of overwriting newer output.
 */
using System.Threading.Channels;
using System.Windows;
using CALDEVIK.LumaxBridge.Protocol;
using LorriVel.Hardware.Bridge;
using LorriVel.Models;
using LorriVel.Services.SynqRay;
using System.Diagnostics;
using System.Linq;

namespace LorriVel.Hardware;

internal sealed class LaserHardwareOutputService : IDisposable
{
    private readonly HardwareFrameComposer _composer;
    /// <summary>
    /// Owns the bridge connections. It is only touched while `_outputIoGate` is held, except for
    /// the scan methods and the final dispose.
    /// </summary>
    private readonly DacBridgeRouter _bridges = new();
    /// <summary>
    /// Carries show batches and stop requests to `ProcessCommandsAsync`. Calibration frames do not
    /// pass through it.
    /// </summary>
    private readonly Channel<OutputCommand> _commands;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    /// <summary>
    /// Guards the mode flags, the generation and revision counters, and the calibration session
    /// fields. Bridge I/O never happens while this lock is held.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Single-slot gate that serializes every bridge operation across the worker, calibration tasks
    /// and Vision calls. `SemaphoreSlim` is not reentrant, so code already holding it must not wait
    /// on it again.
    /// </summary>
    private readonly SemaphoreSlim _outputIoGate = new(1, 1);
    /// <summary>
    /// Maps each address the bridges were last fed to its device kind, compared case-insensitively.
    /// It lets a later batch stop only the addresses that dropped out.
    /// </summary>
    private readonly Dictionary<string, string> _activeOutputs = new(StringComparer.OrdinalIgnoreCase);
    private bool _showOutputEnabled;
    private bool _calibrationActive;
    /// <summary>
    /// Records whether show output was on when a calibration session began, so `EndCalibration` can
    /// turn it back on.
    /// </summary>
    private bool _resumeShowAfterCalibration;
    /// <summary>
    /// Incremented on every mode change. Commands and async tasks capture it and do nothing once it
    /// has moved on.
    /// </summary>
    private long _modeGeneration;
    /// <summary>
    /// Incremented per calibration submit, so only the newest calibration frame or stop is sent. A
    /// new session resets it to 0. Ending a session or switching modes increments it, which
    /// invalidates pending frames.
    /// </summary>
    private long _calibrationRevision;
    private CancellationTokenSource? _calibrationSessionCts;
    /// <summary>
    /// Completes when the session's preparation (stop all, ready status) has finished. Calibration
    /// frames await it before sending.
    /// </summary>
    private Task _calibrationReadyTask = Task.CompletedTask;
    private bool _disposed;

    public LaserHardwareOutputService(HardwareFrameComposer composer)
    {
        _composer = composer;
        // Capacity 2 with DropOldest means a burst of submits keeps only the two newest commands.
        // `TryWrite` then never fails while the writer is open, and returns false only after
        // `Dispose` completes the writer.
        _commands = Channel.CreateBounded<OutputCommand>(new BoundedChannelOptions(2)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        // The worker starts immediately and runs until the channel completes or `_shutdown` is
        // cancelled.
        _worker = Task.Run(ProcessCommandsAsync);
    }

    public event EventHandler<HardwareOutputStatus>? StatusChanged;
    public bool IsCalibrationActive
    {
        get
        {
            lock (_stateLock)
            {
                return _calibrationActive;
            }
        }
    }

    /// <summary>
    /// Enabling show output ends any calibration session without queuing a stop. Frames only start
    /// flowing with the next `SubmitShow`. Disabling queues a stop under a fresh generation.
    /// </summary>
    public void SetShowOutputEnabled(bool enabled)
    {
        ThrowIfDisposed();
        long modeGeneration;
        CancellationTokenSource? previousCalibrationCts = null;

        lock (_stateLock)
        {
            _showOutputEnabled = enabled;
            // An explicit show choice overrides any pending resume from a calibration session.
            _resumeShowAfterCalibration = false;
            if (enabled)
            {
                _calibrationActive = false;
                previousCalibrationCts = _calibrationSessionCts;
                _calibrationSessionCts = null;
                _calibrationReadyTask = Task.CompletedTask;
                // Invalidates any calibration frame still waiting on the old session's readiness.
                _calibrationRevision++;
            }
            // A new generation makes the worker skip show batches queued before this call.
            modeGeneration = ++_modeGeneration;
        }

        // Cancelled outside the lock, so continuations of the old session's tasks never run while
        // `_stateLock` is held.
        CancelAndDispose(previousCalibrationCts);

        if (!enabled)
        {
            Queue(OutputCommand.Stop("Hardwareausgabe gestoppt", modeGeneration));
            return;
        }

        RaiseStatus(new HardwareOutputStatus(true, 0, 0, "Hardwareausgabe bereit"));
    }

    /// <summary>
    /// Ignored while show output is off or calibration is active. The generation captured here lets
    /// the worker discard the batch if the mode changes before it is processed.
    /// </summary>
    public void SubmitShow(LaserPreviewSnapshot snapshot, MiniPlayerSettings settings)
    {
        ThrowIfDisposed();
        long modeGeneration;
        lock (_stateLock)
        {
            if (!_showOutputEnabled || _calibrationActive)
                return;
            modeGeneration = _modeGeneration;
        }

        // Composition and scheduling run outside the lock. A mode switch during this time is
        // caught later by the worker's generation check.
        IReadOnlyList<HardwareLaserFrame> frames = _composer.ComposeShow(snapshot, settings);
        frames = SynqRayNetworkService.Shared.ApplySchedule(frames, settings);
        Queue(OutputCommand.Batch(
            frames,
            "Showausgabe",
            modeGeneration));
    }

    /// <summary>
    /// Lists devices found by the bridges. Entries with blank addresses are dropped. Addresses are
    /// trimmed and de-duplicated case-insensitively, keeping the first entry, so " USB:1 " and
    /// "usb:1" yield one device. Results are sorted by kind, then address. It does not take
    /// `_outputIoGate`.
    /// </summary>
    internal async Task<IReadOnlyList<DetectedDacDevice>> ScanConnectedOutputDevicesAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        IReadOnlyList<BridgeDeviceDescriptor> descriptors =
            await _bridges.ScanDevicesAsync(cancellationToken).ConfigureAwait(false);
        // Null name, kind, firmware or serial fields become empty strings after trimming.
        return descriptors
            .Where(static device => !string.IsNullOrWhiteSpace(device.Address))
            .GroupBy(static device => device.Address.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .Select(static device => new DetectedDacDevice
            {
                Address = device.Address.Trim(),
                Name = device.Name?.Trim() ?? string.Empty,
                Kind = device.Kind?.Trim() ?? string.Empty,
                Firmware = device.Firmware?.Trim() ?? string.Empty,
                Serial = device.Serial?.Trim() ?? string.Empty
            })
            .OrderBy(static device => device.Kind, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static device => device.Address, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Addresses come back in the same kind-then-address order as the device scan.
    /// </summary>
    internal async Task<IReadOnlyList<string>> ScanConnectedOutputAddressesAsync(
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<DetectedDacDevice> devices =
            await ScanConnectedOutputDevicesAsync(cancellationToken).ConfigureAwait(false);
        return devices.Select(static device => device.Address).ToArray();
    }

    internal IReadOnlyList<SynqRayDeviceSnapshot> GetSynqRaySnapshots(MiniPlayerSettings settings)
        => SynqRayNetworkService.Shared.GetSnapshots(settings.Lasers);

    /// <summary>
    /// Passes the network switch and the base lead and safety-margin values from settings to the
    /// shared service. That service computes the lead from them and the laser list.
    /// </summary>
    internal int GetSynqRayRecommendedLeadMilliseconds(MiniPlayerSettings settings)
        => SynqRayNetworkService.Shared.GetRecommendedLeadMilliseconds(
            settings.Lasers,
            new SynqRayRuntimeOptions(
                settings.SynqRayNetworkEnabled,
                settings.SynqRayBaseLeadMilliseconds,
                settings.SynqRaySafetyMarginMilliseconds));

    internal Task ProbeSynqRayNowAsync(CancellationToken cancellationToken = default)
        => SynqRayNetworkService.Shared.ProbeNowAsync(cancellationToken);

    /// <summary>
    /// Preparation step for Vision measurements. It requires the network to be enabled and show
    /// output to be off. It starts a calibration session, waits for its preparation, then sends
    /// black marker frames to every active addressed laser under the IO gate. Finally it waits 3300
    /// ms if any active laser address starts with "usb:" or "mamba:", otherwise 550 ms. Later
    /// `RunSynqRayVisionPulseAsync` calls depend on this session staying current.
    /// </summary>
    internal async Task BeginSynqRayVisionSessionAsync(
        MiniPlayerSettings settings,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        if (!settings.SynqRayNetworkEnabled)
            throw new InvalidOperationException("CALDEVIK SynqRay Network muss vor dem optischen Feinabgleich aktiviert sein.");

        // Checked before `StartCalibrationSession`, because that call clears `_showOutputEnabled`
        // and would hide the running show.
        lock (_stateLock)
        {
            if (_showOutputEnabled)
                throw new InvalidOperationException("Bitte die laufende Show zuerst pausieren oder stoppen. SynqRay Vision startet keine Messung während einer aktiven Showausgabe.");
        }
        StartCalibrationSession("CALDEVIK SynqRay Vision wird vorbereitet");
        Task readyTask;
        long generation;
        lock (_stateLock)
        {
            // Read after the session starts, so this is the readiness task and generation of the
            // session just created.
            readyTask = _calibrationReadyTask;
            generation = _modeGeneration;
        }
        await readyTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Another session start, an end or a blackout during preparation changes the generation,
        // and the black pre-buffer is then not sent.
        if (!IsCurrentCalibrationSession(generation))
            throw new InvalidOperationException("Die SynqRay-Vision-Ausgabesitzung wurde beendet.");
        // The idle output preparation can outlast a user-triggered Vision start.
        // Reserve the IO gate as well, without changing the readiness contract of
        // the underlying Test Output/Safety Contour session.
        bool gateEntered = false;
        try
        {
            await _outputIoGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;

            IReadOnlyList<HardwareLaserFrame> blackFrames =
                ComposeSynqRayVisionFrames(settings, visibleLaserId: 0);
            // An empty list means no active laser has a DAC address, and no marker frame could be
            // composed.
            if (blackFrames.Count == 0)
                throw new InvalidOperationException("Es ist kein aktiver Laserausgang mit DAC-Adresse eingerichtet.");
            blackFrames = SynqRayNetworkService.Shared.ApplySchedule(blackFrames, settings);
            await SendFramesCoreAsync(blackFrames, "SynqRay Vision · Ausgänge werden schwarz vorgepuffert", cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            if (gateEntered)
                _outputIoGate.Release();
        }
        bool highPreBufferChainPresent = settings.Lasers.Any(static laser =>
            laser.Active &&
            (laser.Address.StartsWith("usb:", StringComparison.OrdinalIgnoreCase) ||
             laser.Address.StartsWith("mamba:", StringComparison.OrdinalIgnoreCase)));
        await Task.Delay(highPreBufferChainPresent ? 3300 : 550, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one measurement pulse in which only `laserId` is visible, scheduled to the shared
    /// target time from `ApplySchedule`. It holds until that target plus the pulse duration, then
    /// restores black output. The return value is the presentation time converted to `Stopwatch`
    /// ticks. It requires an active session from `BeginSynqRayVisionSessionAsync`.
    /// </summary>
    internal async Task<long> RunSynqRayVisionPulseAsync(
        MiniPlayerSettings settings,
        int laserId,
        TimeSpan duration,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        long generation;
        lock (_stateLock)
        {
            if (!_calibrationActive || _calibrationSessionCts is null)
                throw new InvalidOperationException("Die SynqRay-Vision-Ausgabesitzung ist nicht aktiv.");
            generation = _modeGeneration;
        }
        IReadOnlyList<HardwareLaserFrame> pulseFrames =
            ComposeSynqRayVisionFrames(settings, laserId);
        // The pulse needs at least one non-blank point on the selected laser's frame, otherwise
        // the measurement would see nothing.
        if (!pulseFrames.Any(frame => frame.LaserId == laserId &&
                                       frame.Points.Any(point => !point.IsBlank)))
        {
            throw new InvalidOperationException(
                $"Laser {laserId} besitzt keine aktive sichtbare DAC-Ausgabe.");
        }
        pulseFrames = SynqRayNetworkService.Shared.ApplySchedule(
            pulseFrames, settings, out long sharedTargetMilliseconds);
        // A non-positive target is treated as the network being off, and no pulse is sent.
        if (sharedTargetMilliseconds <= 0)
            throw new InvalidOperationException("CALDEVIK SynqRay Network ist nicht aktiv.");

        // Converts the remaining milliseconds on the `TickCount64` clock to `Stopwatch` ticks. For
        // example, with the target at 10,500, now at 10,200 and a frequency of 10,000,000, 300 ms
        // becomes 3,000,000 ticks added to the current timestamp. A target already passed
        // contributes 0.
        long nowMilliseconds = Environment.TickCount64;
        long presentationTicks = Stopwatch.GetTimestamp() +
            (long)(Math.Max(0L, sharedTargetMilliseconds - nowMilliseconds) * (double)Stopwatch.Frequency / 1000d);
        bool gateEntered = false;
        try
        {
            await _outputIoGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;
            // Rechecked after the gate wait, since the session may have ended while waiting. The
            // cancellation exception then reaches the caller.
            if (!IsCurrentCalibrationSession(generation))
                throw new OperationCanceledException("Die SynqRay-Vision-Sitzung wurde beendet.");
            await SendFramesCoreAsync(pulseFrames, $"SynqRay Vision · Messimpuls Laser {laserId}", cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            if (gateEntered)
                _outputIoGate.Release();
        }

        // Safe to call `First` here because the visibility check above already found a frame with
        // this `laserId`.
        HardwareLaserFrame selectedFrame = pulseFrames.First(frame => frame.LaserId == laserId);
        bool highBufferPulse =
            selectedFrame.Address.StartsWith("usb:", StringComparison.OrdinalIgnoreCase) ||
            selectedFrame.Address.StartsWith("mamba:", StringComparison.OrdinalIgnoreCase);
        // The requested duration is clamped to 100–750 ms, so 50 ms becomes 100 and 2000 ms
        // becomes 750. For "usb:" and "mamba:" addresses it is raised to at least 500, so 200 ms
        // becomes 500.
        double measurementDurationMs = Math.Clamp(duration.TotalMilliseconds, 100, 750);
        if (highBufferPulse)
            measurementDurationMs = Math.Max(500, measurementDurationMs);
        await DelayUntilMonotonicAsync(
            sharedTargetMilliseconds + (long)measurementDurationMs, cancellationToken).ConfigureAwait(false);

        // Restore a black output once the measurement pulse has elapsed.
        IReadOnlyList<HardwareLaserFrame> blackFrames =
            ComposeSynqRayVisionFrames(settings, visibleLaserId: 0);
        // The black frames are scheduled again so every output receives the restore on the shared
        // timeline.
        blackFrames = SynqRayNetworkService.Shared.ApplySchedule(blackFrames, settings);
        gateEntered = false;
        try
        {
            await _outputIoGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;
            // If the session ended during the pulse, the ending path already queued its own stop,
            // and the black restore is skipped.
            if (IsCurrentCalibrationSession(generation))
                await SendFramesCoreAsync(blackFrames, "SynqRay Vision · Messimpuls beendet", cancellationToken)
                    .ConfigureAwait(false);
        }
        finally
        {
            if (gateEntered)
                _outputIoGate.Release();
        }
        return presentationTicks;
    }

    /// <summary>
    /// Returns quietly when no session is active, so repeated or late calls are harmless.
    /// </summary>
    internal void EndSynqRayVisionSession()
    {
        if (IsCalibrationActive)
            EndCalibration();
    }

    /// <summary>
    /// Builds one marker frame per active laser that has an address. The visible flag is true only
    /// for the laser whose `LaserId` equals `visibleLaserId`. Callers pass 0 for the black
    /// pre-buffer and restore. Lasers for which the composer returns null are left out.
    /// </summary>
    private IReadOnlyList<HardwareLaserFrame> ComposeSynqRayVisionFrames(
        MiniPlayerSettings settings,
        int visibleLaserId)
    {
        // Called before indexing `settings.Lasers`, because the composer receives the slot index.
        settings.EnsureLaserSlots(50);
        List<HardwareLaserFrame> frames = [];
        for (int index = 0; index < settings.Lasers.Count; index++)
        {
            LaserOutputConfig laser = settings.Lasers[index];
            if (!laser.Active || string.IsNullOrWhiteSpace(laser.Address))
                continue;

            HardwareLaserFrame? frame = _composer.ComposeSynqRayVisionMarker(
                settings, index, laser.LaserId == visibleLaserId);
            if (frame is not null)
                frames.Add(frame);
        }
        return frames;
    }

    /// <summary>
    /// Polls the `TickCount64` clock in steps of at most 50 ms, so a remaining 120 ms is waited as
    /// 50, 50 and 20. The wait stays tied to the monotonic target rather than one long timer.
    /// </summary>
    private static async Task DelayUntilMonotonicAsync(
        long targetMilliseconds,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            long remaining = targetMilliseconds - Environment.TickCount64;
            if (remaining <= 0)
                return;
            await Task.Delay(
                TimeSpan.FromMilliseconds(Math.Min(remaining, 50)),
                cancellationToken).ConfigureAwait(false);
        }
    }

    public void BeginCalibration()
    {
        StartCalibrationSession("Testausgabe bereit");
    }

    public void ClearCalibrationOutput()
    {
        EndCalibration();
    }


    /// <summary>
    /// Makes calibration the active mode and replaces any previous session and its token. The
    /// resume flag is ORed in, so restarting a session keeps the show state from before the first
    /// one. The revision goes back to 0.
    /// </summary>
    private void StartCalibrationSession(string readyMessage)
    {
        ThrowIfDisposed();
        CancellationTokenSource newSessionCts = new();
        CancellationTokenSource? previousCts;
        lock (_stateLock)
        {
            previousCts = _calibrationSessionCts;
            _calibrationSessionCts = newSessionCts;
            _resumeShowAfterCalibration = _showOutputEnabled || _resumeShowAfterCalibration;
            _calibrationActive = true;
            _showOutputEnabled = false;
            _calibrationRevision = 0;
            // The preparation task is created inside the lock, so `_calibrationReadyTask` and the
            // session fields change together. Its synchronous part up to the first real await runs
            // under `_stateLock`. The lock is reentrant, so its own session check does not
            // deadlock, and it passes because the fields are already set.
            long preparationGeneration = ++_modeGeneration;
            _calibrationReadyTask = PrepareCalibrationSessionAsync(
                preparationGeneration,
                readyMessage,
                newSessionCts.Token);
        }

        // Cancelling the old token ends the old session's pending frames and preparation, and they
        // drop out in their `OperationCanceledException` handlers.
        CancelAndDispose(previousCts);
        _composer.ResetEightDegreeState();
    }

    /// <summary>
    /// Captures the session state under the lock and composes the frame outside it. It hands
    /// sending or stopping to a fire-and-forget task that waits for session readiness. Each call
    /// takes a new revision, so only the latest submit within a session reaches the hardware. Calls
    /// outside an active session are ignored.
    /// </summary>
    public void SubmitCalibration(
        MiniPlayerSettings settings,
        CalibrationOutputRequest request)
    {
        ThrowIfDisposed();
        long modeGeneration;
        long revision;
        Task readyTask;
        CancellationToken cancellationToken;
        lock (_stateLock)
        {
            if (!_calibrationActive || _calibrationSessionCts is null)
                return;
            modeGeneration = _modeGeneration;
            revision = ++_calibrationRevision;
            readyTask = _calibrationReadyTask;
            cancellationToken = _calibrationSessionCts.Token;
        }

        HardwareLaserFrame? frame = _composer.ComposeCalibration(settings, request);
        string noFrameMessage = request.Pattern == CalibrationPattern.SafetyContour
            ? "Safety-Kontur konnte für den ausgewählten Laser nicht berechnet werden"
            : "Für den ausgewählten Laser fehlt eine aktive DAC-Adresse";
        // A missing frame or a frame with no visible points stops the output with an error status
        // rather than leaving the previous test image running.
        if (frame is null)
        {
            ScheduleCalibrationStop(noFrameMessage, modeGeneration, revision, readyTask, cancellationToken, isError: true);
            return;
        }

        int visiblePointCount = frame.Points.Count(point => !point.IsBlank);
        if (visiblePointCount == 0)
        {
            ScheduleCalibrationStop(
                $"Laser {frame.LaserId}: Kalibrierbild enthält keine sichtbaren Punkte – Helligkeit und RGB-Profil prüfen",
                modeGeneration,
                revision,
                readyTask,
                cancellationToken,
                isError: true);
            return;
        }

        string modeLabel = request.Pattern == CalibrationPattern.SafetyContour
            ? $"Safety-Kontur Zone {request.SafetyZoneIndex} · Laser {frame.LaserId} · {frame.ScannerPps:N0} PPS · {visiblePointCount}/{frame.Points.Length} sichtbare Punkte"
            : $"Testausgabe · Laser {frame.LaserId} · {frame.ScannerPps:N0} PPS · {visiblePointCount}/{frame.Points.Length} sichtbare Punkte";
        _ = SendCalibrationFrameAsync(frame, modeLabel, modeGeneration, revision, readyTask, cancellationToken);
    }

    /// <summary>
    /// Ends calibration and queues a stop. When show output was on before calibration, it is turned
    /// back on, but show frames resume only with the next `SubmitShow`. After `Dispose` it returns
    /// silently instead of throwing.
    /// </summary>
    public void EndCalibration()
    {
        if (_disposed) return;
        CancellationTokenSource? calibrationCts;
        bool resumeShow;
        long modeGeneration;
        lock (_stateLock)
        {
            _calibrationActive = false;
            resumeShow = _resumeShowAfterCalibration;
            _resumeShowAfterCalibration = false;
            _showOutputEnabled = resumeShow;
            calibrationCts = _calibrationSessionCts;
            _calibrationSessionCts = null;
            _calibrationReadyTask = Task.CompletedTask;
            // Invalidates any calibration frame still waiting for the gate, so it cannot be sent
            // after the stop.
            _calibrationRevision++;
            modeGeneration = ++_modeGeneration;
        }
        CancelAndDispose(calibrationCts);
        _composer.ResetEightDegreeState();

        Queue(OutputCommand.Stop(
            resumeShow
                ? "Testausgabe beendet · Showausgabe wird fortgesetzt"
                : "Testausgabe beendet",
            modeGeneration));
    }

    /// <summary>
    /// Turns every mode off, including the show resume, then queues a stop under a new generation.
    /// Any show batch still queued is discarded. After `Dispose` it does nothing.
    /// </summary>
    public void EmergencyBlackout(string message = "BLACKOUT AKTIV")
    {
        if (_disposed)
            return;

        CancellationTokenSource? calibrationCts;
        long modeGeneration;
        lock (_stateLock)
        {
            _showOutputEnabled = false;
            _calibrationActive = false;
            _resumeShowAfterCalibration = false;
            calibrationCts = _calibrationSessionCts;
            _calibrationSessionCts = null;
            _calibrationReadyTask = Task.CompletedTask;
            _calibrationRevision++;
            modeGeneration = ++_modeGeneration;
        }

        CancelAndDispose(calibrationCts);
        Queue(OutputCommand.Stop(message, modeGeneration));
    }

    /// <summary>
    /// Stops all bridges under the gate, then reports the ready message. Each step checks that this
    /// session's generation is still current. A newer session cancels the token or changes the
    /// generation, and the stale preparation then ends without reporting either readiness or
    /// failure.
    /// </summary>
    private async Task PrepareCalibrationSessionAsync(
        long generation,
        string readyMessage,
        CancellationToken cancellationToken)
    {
        bool gateEntered = false;
        try
        {
            await _outputIoGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;
            if (!IsCurrentCalibrationSession(generation))
                return;
            await StopAllCoreAsync(cancellationToken).ConfigureAwait(false);
            if (IsCurrentCalibrationSession(generation))
            {
                RaiseStatus(new HardwareOutputStatus(
                    false,
                    0,
                    0,
                    readyMessage));
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer measurement or Vision session.
        }
        catch (Exception ex)
        {
            // A preparation replaced by a newer session publishes no stale failure.
            if (IsCurrentCalibrationSession(generation))
            {
                RaiseStatus(new HardwareOutputStatus(
                    false,
                    0,
                    0,
                    "Kalibrierausgabe konnte nicht vorbereitet werden: " + ex.Message,
                    true));
            }
        }
        finally
        {
            if (gateEntered)
                _outputIoGate.Release();
        }
    }

    /// <summary>
    /// Waits for session readiness, then sends the single frame under the gate. The generation and
    /// revision are checked before and after the gate wait, so a newer submit or a session end
    /// wins. On a bridge failure in a current session it blacks out and reports an error.
    /// </summary>
    private async Task SendCalibrationFrameAsync(
        HardwareLaserFrame frame,
        string message,
        long generation,
        long revision,
        Task readyTask,
        CancellationToken cancellationToken)
    {
        bool gateEntered = false;
        try
        {
            await readyTask.ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentCalibrationFrame(generation, revision))
                return;
            await _outputIoGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;
            if (!IsCurrentCalibrationFrame(generation, revision))
                return;
            await SendFramesCoreAsync(new[] { frame }, message, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (IsCurrentCalibrationSession(generation))
            {
                // Runs while this task may still hold the gate, which `finally` releases only
                // after this block. Waiting on the non-reentrant gate here would hang, hence the
                // variant without the gate.
                await FailSafeBlackoutWithoutGateAsync().ConfigureAwait(false);
                RaiseStatus(new HardwareOutputStatus(
                    false,
                    1,
                    0,
                    "DAC-Testausgabe gestoppt: " + ex.Message,
                    true));
            }
        }
        finally
        {
            if (gateEntered)
                _outputIoGate.Release();
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper. Failures are handled inside `StopCalibrationFrameAsync` and
    /// reported as status.
    /// </summary>
    private void ScheduleCalibrationStop(
        string message,
        long generation,
        long revision,
        Task readyTask,
        CancellationToken cancellationToken,
        bool isError)
    {
        _ = StopCalibrationFrameAsync(message, generation, revision, readyTask, cancellationToken, isError);
    }

    /// <summary>
    /// Follows the same readiness, revision and gate sequence as `SendCalibrationFrameAsync`, but
    /// stops all outputs and reports the given message instead of sending a frame.
    /// </summary>
    private async Task StopCalibrationFrameAsync(
        string message,
        long generation,
        long revision,
        Task readyTask,
        CancellationToken cancellationToken,
        bool isError)
    {
        bool gateEntered = false;
        try
        {
            await readyTask.ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentCalibrationFrame(generation, revision))
                return;
            await _outputIoGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;
            if (!IsCurrentCalibrationFrame(generation, revision))
                return;
            await StopAllCoreAsync(cancellationToken).ConfigureAwait(false);
            RaiseStatus(new HardwareOutputStatus(false, 0, 0, message, isError));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (IsCurrentCalibrationSession(generation))
                RaiseStatus(new HardwareOutputStatus(false, 0, 0, message + ": " + ex.Message, true));
        }
        finally
        {
            if (gateEntered)
                _outputIoGate.Release();
        }
    }

    /// <summary>
    /// With the DropOldest channel a write normally succeeds by discarding the oldest pending
    /// command. The error status is therefore reached only after the writer has completed.
    /// </summary>
    private void Queue(OutputCommand command)
    {
        if (!_commands.Writer.TryWrite(command))
        {
            RaiseStatus(new HardwareOutputStatus(
                false,
                0,
                0,
                "Ausgabewarteschlange konnte nicht aktualisiert werden",
                true));
        }
    }

    /// <summary>
    /// Single reader of the command channel. Each command is checked against the generation before
    /// and after the gate wait, and a stale batch or stop is skipped. Any failure other than
    /// shutdown blacks out all outputs, clears show mode, reports an error, and then continues with
    /// the next command.
    /// </summary>
    private async Task ProcessCommandsAsync()
    {
        try
        {
            await foreach (OutputCommand command in _commands.Reader.ReadAllAsync(_shutdown.Token).ConfigureAwait(false))
            {
                bool gateEntered = false;
                try
                {
                    if (!IsCurrentGeneration(command.Generation))
                        continue;
                    await _outputIoGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                    gateEntered = true;
                    if (!IsCurrentGeneration(command.Generation))
                        continue;
                    if (command.StopAll)
                    {
                        await StopAllCoreAsync(_shutdown.Token).ConfigureAwait(false);
                        RaiseStatus(new HardwareOutputStatus(false, 0, 0, command.Message, command.IsError));
                        continue;
                    }

                    await SendFramesCoreAsync(command.Frames, command.Message, _shutdown.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Called while this iteration may still hold the gate, so the gate-free
                    // blackout is used to avoid waiting on itself.
                    await FailSafeBlackoutWithoutGateAsync().ConfigureAwait(false);
                    RaiseStatus(new HardwareOutputStatus(
                        false,
                        command.Frames.Count,
                        0,
                        "DAC-Ausgabe gestoppt: " + ex.Message,
                        true));
                }
                finally
                {
                    if (gateEntered)
                        _outputIoGate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Pushes a batch to the bridges and keeps devices that remain in the new set running. Only
    /// addresses missing from the batch are stopped. An empty batch stops everything instead.
    /// Callers must hold `_outputIoGate`, because `_activeOutputs` is updated here without locking.
    /// </summary>
    private async Task SendFramesCoreAsync(
        IReadOnlyList<HardwareLaserFrame> frames,
        string message,
        CancellationToken cancellationToken)
    {
        if (frames.Count == 0)
        {
            await StopAllCoreAsync(cancellationToken).ConfigureAwait(false);
            RaiseStatus(new HardwareOutputStatus(false, 0, 0, "Keine aktiven Laserausgänge eingerichtet"));
            return;
        }

        // With several frames for one address, the first frame's device kind is used to stop that
        // address later.
        Dictionary<string, string> nextOutputs = frames
            .GroupBy(static frame => frame.Address, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                static group => group.Key,
                static group => group.First().DeviceKind,
                StringComparer.OrdinalIgnoreCase);
        DacBridgeUpdateResult update = await _bridges
            .UpdateFramesAsync(frames, cancellationToken)
            .ConfigureAwait(false);
        int submitted = update.SubmittedFrames;
        // Keep the bridge devices alive across output updates. Stopping a DAC
        // between continuously streamed video batches releases the output and
        // produces visible flicker. Only addresses that disappeared from the
        // current output set are released explicitly.
        foreach (KeyValuePair<string, string> oldOutput in _activeOutputs
                     .Where(item => !nextOutputs.ContainsKey(item.Key))
                     .ToArray())
        {
            try
            {
                await _bridges
                    .StopDeviceAsync(oldOutput.Key, oldOutput.Value, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Removing one disappeared output must not black out the active ones.
            }
        }
        // Rebuilt after the old outputs are stopped, so a failed stop of a removed address is not
        // retried on the next batch.
        _activeOutputs.Clear();
        foreach (KeyValuePair<string, string> output in nextOutputs)
            _activeOutputs[output.Key] = output.Value;
        // Any failed frame marks the status as an error. Up to three distinct bridge messages are
        // appended, and output counts as active when at least one frame was submitted.
        bool statusIsError = update.FailedFrames > 0;
        string bridgeMessage = statusIsError && update.Errors.Count > 0
            ? " · " + string.Join(" · ", update.Errors.Distinct(StringComparer.OrdinalIgnoreCase).Take(3))
            : string.Empty;
        RaiseStatus(new HardwareOutputStatus(
            submitted > 0,
            frames.Count,
            submitted,
            $"{message}: {submitted}/{frames.Count} Ausgänge an Bridge übergeben{bridgeMessage}",
            statusIsError));
    }

    /// <summary>
    /// Skips the bridge call when the bridges never started. Either way the active-output map is
    /// cleared, even if stopping threw, so the next batch treats every address as new.
    /// </summary>
    private async Task StopAllCoreAsync(CancellationToken cancellationToken)
    {
        if (_bridges.HasStarted)
        {
            try
            {
                await _bridges.StopAllAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Shutdown and emergency blackout must remain best-effort.
            }
        }
        _activeOutputs.Clear();
    }

    /// <summary>
    /// Stops all outputs without taking the gate. This is used where the caller may already hold
    /// it. It then clears show mode and the resume flag, so output stays dark until show output is
    /// enabled again.
    /// </summary>
    private async Task FailSafeBlackoutWithoutGateAsync()
    {
        try
        {
            await StopAllCoreAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Emergency blackout is best effort.
        }

        lock (_stateLock)
        {
            _showOutputEnabled = false;
            _resumeShowAfterCalibration = false;
        }
    }

    /// <summary>
    /// Gated form used by `Dispose`. It waits with no token, because `_shutdown` is already
    /// cancelled at that point.
    /// </summary>
    private async Task FailSafeBlackoutAsync()
    {
        bool gateEntered = false;
        try
        {
            await _outputIoGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            gateEntered = true;
            await FailSafeBlackoutWithoutGateAsync().ConfigureAwait(false);
        }
        finally
        {
            if (gateEntered)
                _outputIoGate.Release();
        }
    }

    private bool IsCurrentGeneration(long generation)
    {
        lock (_stateLock)
        {
            return generation == _modeGeneration;
        }
    }

    /// <summary>
    /// A session task is current only while not disposed, while calibration is active with a
    /// session token, and while its generation still matches.
    /// </summary>
    private bool IsCurrentCalibrationSession(long generation)
    {
        lock (_stateLock)
        {
            return !_disposed &&
                   _calibrationActive &&
                   _calibrationSessionCts is not null &&
                   generation == _modeGeneration;
        }
    }

    /// <summary>
    /// Also requires the newest revision, so an older submit yields to any later one in the same
    /// session.
    /// </summary>
    private bool IsCurrentCalibrationFrame(long generation, long revision)
    {
        lock (_stateLock)
        {
            return !_disposed &&
                   _calibrationActive &&
                   _calibrationSessionCts is not null &&
                   generation == _modeGeneration &&
                   revision == _calibrationRevision;
        }
    }

    /// <summary>
    /// Raised on whatever thread is running: the worker, a calibration task or the caller. Handlers
    /// that update the WPF UI have to marshal to its dispatcher.
    /// </summary>
    private void RaiseStatus(HardwareOutputStatus status)
    {
        StatusChanged?.Invoke(this, status);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Both steps swallow exceptions, so teardown paths can pass a source that a competing path
    /// already cancelled or disposed.
    /// </summary>
    private static void CancelAndDispose(CancellationTokenSource? source)
    {
        if (source is null)
            return;
        try
        {
            source.Cancel();
        }
        catch
        {
            // The source may already be disposed by a competing dispose path.
        }
        try
        {
            source.Dispose();
        }
        catch
        {
            // Safe to ignore during teardown.
        }
    }

    /// <summary>
    /// Sets `_disposed` first, so public entry points throw and internal session checks fail. It
    /// then queues a final stop under a new generation and completes the channel. The worker gets
    /// up to 2 s to drain before `_shutdown` cancels it. After that a gated blackout runs, and only
    /// then are the bridges, gate and token source disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            CancellationTokenSource? calibrationCts;
            long modeGeneration;
            lock (_stateLock)
            {
                calibrationCts = _calibrationSessionCts;
                _calibrationSessionCts = null;
                _calibrationActive = false;
                _calibrationRevision++;
                modeGeneration = ++_modeGeneration;
            }
            CancelAndDispose(calibrationCts);
            _commands.Writer.TryWrite(OutputCommand.Stop("Player beendet", modeGeneration));
        }
        catch
        {
            // Shutdown is also the best-effort blackout step.
        }
        _commands.Writer.TryComplete();

        try
        {
            // `Wait` with a timeout returns false rather than throwing when the worker is still
            // busy, and disposal then proceeds regardless.
            _worker.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // The worker observes the shutdown token and exits as fast as
            // the active bridge/presentation call permits.
        }

        _shutdown.Cancel();
        try
        {
            // Runs after cancellation, so it also covers a stop that the worker skipped or could
            // not finish.
            FailSafeBlackoutAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // Worker may already have stopped outputs.
        }

        try
        {
            _bridges.Dispose();
        }
        catch
        {
            // Destructor-like cleanup.
        }

        _outputIoGate.Dispose();
        _shutdown.Dispose();
    }

    /// <summary>
    /// A queued worker command. It either carries frames to send, or has `StopAll` set with an
    /// empty frame list. `Generation` is compared with `_modeGeneration` when the command is
    /// processed.
    /// </summary>
    private sealed record OutputCommand(
        IReadOnlyList<HardwareLaserFrame> Frames,
        bool StopAll,
        string Message,
        long Generation,
        bool IsError)
    {
        public static OutputCommand Batch(
            IReadOnlyList<HardwareLaserFrame> frames,
            string message,
            long generation)
            => new(frames, StopAll: false, message, generation, IsError: false);

        public static OutputCommand Stop(string message, long generation, bool isError = false)
            => new(Array.Empty<HardwareLaserFrame>(), StopAll: true, message, generation, isError);
    }
}
