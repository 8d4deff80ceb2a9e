/*
 * Streams laser point frames to one Ether Dream over TCP from a background worker started in the
 * constructor. Update, StopOutput and Dispose share the latest frame, point rate, enabled flag and
 * release queue with the worker under one lock, and wake it through an event. On each pass the
 * worker takes a snapshot, connects when needed and sends prepare on a new connection or a rate
 * change. It then fills the device buffer with chunks that wrap around the frame, and sends begin
 * after the first accepted chunk. An error drops the connection, and the worker tries again after
 * 250 ms.
 */
using System.IO;
using System.Net.Sockets;
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.EtherDreamBridge;

internal sealed class EtherDreamDeviceChannel : IDisposable
{
    /// <summary>
    /// Upper bound on points per data command; each chunk is also limited by free buffer space and
    /// by frame length.
    /// </summary>
    private const int MaximumChunkPoints = 600;
    private readonly object _sync = new();
    private readonly EtherDreamDeviceInfo _device;
    private readonly AutoResetEvent _wake = new(false);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly BridgeLogger _logger;
    private readonly Task _worker;
    private BridgePoint20[] _latest = [];
    private readonly List<ScheduledFrame> _scheduled = [];
    private int _pps = 30000;
    private bool _enabled;
    /// <summary>
    /// StopOutput increments this so that GetSnapshot discards frames queued before a stop instead
    /// of playing them later.
    /// </summary>
    private int _generation;
    private bool _disposed;

    internal EtherDreamDeviceChannel(EtherDreamDeviceInfo device, BridgeLogger logger)
    {
        _device = device;
        _logger = logger;
        _worker = Task.Run(WorkerAsync);
    }

    internal void Update(BridgePoint20[] points, int pps, long releaseAtMilliseconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The points are copied, so later changes by the caller don't reach the worker; a null or
        // empty frame becomes one substitute point, so output keeps receiving data.
        BridgePoint20[] frame = points is { Length: > 0 } ? points.ToArray() : [new BridgePoint20(32768, 32768, 0, 0, 0, 0, 0, 0, 0, 0)];
        // Rate is clamped between 8000 and the device's reported maximum (never below 8000): e.g.
        // 50000 on a 30000 device gives 30000, and 1000 gives 8000.
        int boundedPps = (int)Math.Clamp(pps, 8000, Math.Max(8000L, _device.MaximumPointRate));
        lock (_sync)
        {
            _enabled = true;
            // A release tick more than 1 ms ahead queues the frame; otherwise the frame takes
            // effect at once and any pending queue is dropped.
            if (releaseAtMilliseconds > Environment.TickCount64 + 1)
            {
                _scheduled.Add(new ScheduledFrame(releaseAtMilliseconds, frame, boundedPps, _generation));
                _scheduled.Sort(static (left, right) => left.ReleaseAtMilliseconds.CompareTo(right.ReleaseAtMilliseconds));
                // After sorting by release time, only the 8 latest-due frames are kept.
                if (_scheduled.Count > 8) _scheduled.RemoveRange(0, _scheduled.Count - 8);
            }
            else
            {
                _latest = frame;
                _pps = boundedPps;
                _scheduled.Clear();
            }
        }

        _wake.Set();
    }

    internal void StopOutput()
    {
        lock (_sync)
        {
            // Clearing the frame and bumping the generation makes the worker stop the device and
            // close the socket on its next pass.
            _enabled = false;
            _generation++;
            _scheduled.Clear();
            _latest = [];
        }

        _wake.Set();
    }

    private async Task WorkerAsync()
    {
        TcpClient? client = null;
        NetworkStream? stream = null;
        BridgePoint20[] current = [];
        int currentPps = 0;
        int pointIndex = 0;
        bool prepared = false;
        bool playing = false;
        EtherDreamStatus status = default;

        while (!_shutdown.IsCancellationRequested)
        {
            try
            {
                Snapshot snapshot = GetSnapshot();
                if (!snapshot.Enabled)
                {
                    // When output is disabled, the device is told to stop, the socket is closed,
                    // and the worker polls every 100 ms until woken.
                    if (stream is not null) await StopSafelyAsync(stream).ConfigureAwait(false);
                    DisposeConnection(ref stream, ref client);
                    playing = prepared = false;
                    current = [];
                    _wake.WaitOne(100);
                    continue;
                }

                // Enabled but no current frame yet, e.g. only future frames are queued; a short
                // poll lets release times take effect within about 10 ms.
                if (snapshot.Points.Length == 0)
                {
                    _wake.WaitOne(10);
                    continue;
                }

                if (stream is null || client is null || !client.Connected)
                {
                    client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                    using CancellationTokenSource connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                    // Connect and greeting share a 3 s timeout that also ends on shutdown; a plain
                    // timeout is not a shutdown, so the general handler logs it and retries.
                    connectTimeout.CancelAfter(TimeSpan.FromSeconds(3));
                    await client.ConnectAsync(_device.IpAddress, EtherDreamProtocol.ControlPort, connectTimeout.Token).ConfigureAwait(false);
                    stream = client.GetStream();
                    EtherDreamResponse greeting = await EtherDreamProtocol.ReadInitialResponseAsync(stream, connectTimeout.Token).ConfigureAwait(false);
                    if (!greeting.IsAck) throw new IOException($"Ether Dream meldet beim Verbindungsaufbau '{(char)greeting.ResponseCode}'.");
                    status = greeting.Status;
                    playing = prepared = false;
                    _logger.Write("INFO", $"Connected to Ether Dream {_device.IpAddress}.");
                }

                // Each Update or release installs a new array, so a new reference means a new
                // frame and playback restarts at its first point.
                if (!ReferenceEquals(current, snapshot.Points))
                {
                    current = snapshot.Points;
                    pointIndex = 0;
                }

                // The rate is only sent with begin, so a rate change needs a stop and a fresh
                // prepare; a new connection also needs a prepare.
                if (!prepared || currentPps != snapshot.Pps)
                {
                    if (prepared || playing) await StopSafelyAsync(stream).ConfigureAwait(false);
                    status = (await EtherDreamProtocol.SendCommandAsync(stream, EtherDreamProtocol.EncodePrepare(), _shutdown.Token).ConfigureAwait(false)).Status;
                    prepared = true;
                    playing = false;
                    currentPps = snapshot.Pps;
                    pointIndex = 0;
                }

                // Capacity has a floor of 64 points.
                int capacity = Math.Max(64, (int)_device.BufferCapacity);
                int availableSpace = Math.Max(0, capacity - status.BufferFullness);
                // With fewer than 32 free slots, the worker waits 1 ms and pings to refresh the
                // fullness instead of sending a tiny chunk; e.g. capacity 1800 and fullness 1790
                // leave 10 free.
                if (availableSpace < 32)
                {
                    await Task.Delay(1, _shutdown.Token).ConfigureAwait(false);
                    status = (await EtherDreamProtocol.SendCommandAsync(stream, EtherDreamProtocol.EncodePing(), _shutdown.Token).ConfigureAwait(false)).Status;
                    continue;
                }

                // E.g. 1799 free slots, the 600-point cap and a 250-point frame give a chunk of
                // 250.
                int count = Math.Min(Math.Min(availableSpace, MaximumChunkPoints), current.Length);
                // The index advances on a copy, so a chunk the device rejects as buffer-full is
                // resent from the same point.
                int nextPointIndex = pointIndex;
                BridgePoint20[] chunk = BuildChunk(current, ref nextPointIndex, count);
                EtherDreamResponse acknowledgement = await EtherDreamProtocol.SendCommandAsync(stream, EtherDreamProtocol.EncodeData(chunk), _shutdown.Token).ConfigureAwait(false);
                status = acknowledgement.Status;
                if (acknowledgement.IsBufferFull)
                {
                    await Task.Delay(1, _shutdown.Token).ConfigureAwait(false);
                    continue;
                }

                pointIndex = nextPointIndex;
                if (!playing)
                {
                    // Begin's watermark is half the current fullness, capped at 100: fullness 250
                    // gives 100, and fullness 60 gives 30.
                    ushort watermark = (ushort)Math.Min(100, Math.Max(0, status.BufferFullness / 2));
                    status = (await EtherDreamProtocol.SendCommandAsync(stream, EtherDreamProtocol.EncodeBegin(watermark, (uint)currentPps), _shutdown.Token).ConfigureAwait(false)).Status;
                    playing = true;
                }
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                // Only a cancellation caused by shutdown ends the loop; other cancellations fall
                // through to the general handler below.
                break;
            }
            catch (Exception exception)
            {
                _logger.Write("ERROR", $"Ether Dream {_device.IpAddress}: {exception.Message}");
                DisposeConnection(ref stream, ref client);
                playing = prepared = false;
                // Clearing the frame forces a reconnect, a prepare and a restart from point 0.
                current = [];
                try { await Task.Delay(250, _shutdown.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        // On shutdown the device gets a best-effort stop before the socket closes.
        if (stream is not null) await StopSafelyAsync(stream).ConfigureAwait(false);
        DisposeConnection(ref stream, ref client);
    }

    /// <summary>
    /// Walks the queue from the latest release backwards and drops entries from an older
    /// generation. The first due frame becomes current, and it and every earlier entry are removed,
    /// so only the newest due frame plays. E.g. frames due at 100, 200 and 300 with now at 250: the
    /// 200 frame is taken, and 100 and 200 are removed.
    /// </summary>
    private Snapshot GetSnapshot()
    {
        lock (_sync)
        {
            long now = Environment.TickCount64;
            for (int index = _scheduled.Count - 1; index >= 0; index--)
            {
                ScheduledFrame frame = _scheduled[index];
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

    /// <summary>
    /// Copies count points starting at index, wrapping to 0 at the end of the frame, and leaves
    /// index on the next point: with a 5-point frame, index 3 and count 4, it yields points 3, 4,
    /// 0, 1 and index 2.
    /// </summary>
    private static BridgePoint20[] BuildChunk(BridgePoint20[] frame, ref int index, int count)
    {
        BridgePoint20[] result = new BridgePoint20[count];
        for (int pointIndex = 0; pointIndex < count; pointIndex++)
        {
            result[pointIndex] = frame[index];
            if (++index >= frame.Length) index = 0;
        }

        return result;
    }

    /// <summary>
    /// Stop uses its own 500 ms timeout, not the shutdown token, so it can still run during
    /// teardown; every failure is ignored.
    /// </summary>
    private async Task StopSafelyAsync(NetworkStream stream)
    {
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromMilliseconds(500));
            _ = await EtherDreamProtocol.SendCommandAsync(stream, EtherDreamProtocol.EncodeStop(), timeout.Token).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each dispose is guarded on its own, so a throwing stream still lets the client close; both
    /// references are nulled to force a reconnect.
    /// </summary>
    private static void DisposeConnection(ref NetworkStream? stream, ref TcpClient? client)
    {
        try { stream?.Dispose(); } catch { }
        try { client?.Dispose(); } catch { }
        stream = null;
        client = null;
    }

    /// <summary>
    /// Turns output off, cancels the worker, waits up to 2 s for it, then releases the event and
    /// the token source.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopOutput();
        _shutdown.Cancel();
        _wake.Set();
        try { _worker.Wait(TimeSpan.FromSeconds(2)); }
        catch { }

        _wake.Dispose();
        _shutdown.Dispose();
    }

    /// <summary>
    /// The generation ties a queued frame to the stop cycle it was queued in.
    /// </summary>
    private readonly record struct ScheduledFrame(long ReleaseAtMilliseconds, BridgePoint20[] Points, int Pps, int Generation);
    private readonly record struct Snapshot(bool Enabled, BridgePoint20[] Points, int Pps);
}
