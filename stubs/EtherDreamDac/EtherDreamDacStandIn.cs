// Stand-in for an Ether Dream network DAC, for tests and development on one machine; not the real
// device. It announces itself on loopback, accepts the bridge's TCP connection, answers every
// command with an ack and a status whose buffer fullness drains at the point rate, and keeps the
// points it was sent so that a test can read what arrived.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Stubs.EtherDreamDac;

public readonly record struct EtherDreamPoint(ushort Control, short X, short Y, ushort R, ushort G, ushort B, ushort I, ushort U1, ushort U2);

public sealed class EtherDreamDacStandIn : IDisposable
{
    private const int Capacity = 1800;
    private const int KeptPoints = 100_000;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 7765);
    private readonly CancellationTokenSource _stop = new();
    private readonly List<EtherDreamPoint> _points = new();
    private readonly object _sync = new();
    private int _stopCount;
    private long _receivedPoints;

    private EtherDreamDacStandIn() { }

    public static EtherDreamDacStandIn Start()
    {
        var dac = new EtherDreamDacStandIn();
        // Lets a new run bind the port while connections of the last one are still closing.
        dac._listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        dac._listener.Start();
        _ = dac.AnnounceAsync();
        _ = dac.AcceptAsync();
        return dac;
    }

    public IReadOnlyList<EtherDreamPoint> Points
    {
        get { lock (_sync) return _points.ToArray(); }
    }

    public int StopCount => Volatile.Read(ref _stopCount);

    /// <summary>All points received since the start; Points keeps only the latest of them.</summary>
    public long ReceivedPoints => Interlocked.Read(ref _receivedPoints);

    public bool WaitForPoints(Func<IReadOnlyList<EtherDreamPoint>, bool> predicate, TimeSpan timeout)
    {
        DateTime end = DateTime.UtcNow + timeout;
        while (!predicate(Points))
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(20);
        }
        return true;
    }

    private async Task AnnounceAsync()
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var packet = new byte[36];
        new byte[] { 0x02, 0x00, 0x5E, 0x00, 0x00, 0x01 }.CopyTo(packet, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(8), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(10), Capacity);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), 100_000);
        var target = new IPEndPoint(IPAddress.Loopback, 7654);
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await udp.SendAsync(packet, target, _stop.Token);
                await Task.Delay(200, _stop.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { }
        }
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            byte playback = 0;
            uint rate = 30_000;
            double fullness = 0;
            long lastTick = Environment.TickCount64;
            try
            {
                await stream.WriteAsync(Reply('a', '?', playback, 0, rate), _stop.Token);
                var command = new byte[1];
                while (!_stop.IsCancellationRequested)
                {
                    await stream.ReadExactlyAsync(command, _stop.Token);
                    long now = Environment.TickCount64;
                    if (playback == 2) fullness = Math.Max(0, fullness - (now - lastTick) * rate / 1000.0);
                    lastTick = now;
                    char code = 'a';
                    switch ((char)command[0])
                    {
                        case 'p': playback = 1; fullness = 0; break;
                        case 's': playback = 0; fullness = 0; Interlocked.Increment(ref _stopCount); break;
                        case 'b':
                            var begin = new byte[6];
                            await stream.ReadExactlyAsync(begin, _stop.Token);
                            rate = BinaryPrimitives.ReadUInt32LittleEndian(begin.AsSpan(2));
                            playback = 2;
                            break;
                        case 'd':
                            var countBytes = new byte[2];
                            await stream.ReadExactlyAsync(countBytes, _stop.Token);
                            int count = BinaryPrimitives.ReadUInt16LittleEndian(countBytes);
                            var data = new byte[count * 18];
                            await stream.ReadExactlyAsync(data, _stop.Token);
                            if (fullness + count > Capacity) { code = 'F'; break; }
                            fullness += count;
                            Keep(data, count);
                            break;
                        case '?': break;
                        // Any other command gets 'I' here, including the emergency stop, clear and
                        // rate-queue commands that the real DAC carries out.
                        default: code = 'I'; break;
                    }
                    await stream.WriteAsync(Reply(code, (char)command[0], playback, (ushort)fullness, rate), _stop.Token);
                }
            }
            catch (Exception) { }
        }
    }

    private void Keep(byte[] data, int count)
    {
        lock (_sync)
        {
            for (int i = 0; i < count; i++)
            {
                ReadOnlySpan<byte> p = data.AsSpan(i * 18, 18);
                _points.Add(new EtherDreamPoint(
                    BinaryPrimitives.ReadUInt16LittleEndian(p), BinaryPrimitives.ReadInt16LittleEndian(p[2..]),
                    BinaryPrimitives.ReadInt16LittleEndian(p[4..]), BinaryPrimitives.ReadUInt16LittleEndian(p[6..]),
                    BinaryPrimitives.ReadUInt16LittleEndian(p[8..]), BinaryPrimitives.ReadUInt16LittleEndian(p[10..]),
                    BinaryPrimitives.ReadUInt16LittleEndian(p[12..]), BinaryPrimitives.ReadUInt16LittleEndian(p[14..]),
                    BinaryPrimitives.ReadUInt16LittleEndian(p[16..])));
            }
            if (_points.Count > KeptPoints) _points.RemoveRange(0, _points.Count - KeptPoints);
            Interlocked.Add(ref _receivedPoints, count);
        }
    }

    // Reply: response code, command, then the 20-byte status (playback state @2, fullness @10,
    // point rate @12).
    private static byte[] Reply(char code, char command, byte playback, ushort fullness, uint rate)
    {
        // Only the playback state, fullness and rate are filled in; the light engine state, the
        // flags and the played-point count stay zero here, whereas the real DAC reports them.
        var reply = new byte[22];
        reply[0] = (byte)code;
        reply[1] = (byte)command;
        reply[4] = playback;
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(12), fullness);
        BinaryPrimitives.WriteUInt32LittleEndian(reply.AsSpan(14), rate);
        return reply;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
