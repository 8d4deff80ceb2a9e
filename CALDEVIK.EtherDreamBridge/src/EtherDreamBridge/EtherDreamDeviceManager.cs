/*
 * Keeps one output channel per target address for Ether Dream devices that are either found by UDP
 * broadcast or named directly in frames. ScanAsync listens for broadcast packets for a bounded
 * time and records the parsed devices in _knownDevices. UpdateFrame later looks up or creates a
 * channel for the frame's address, taking device details from those scan results or from the
 * address text itself. Both dictionaries ignore case in their keys and are touched only under
 * _sync, while frame data is handed to a channel outside the lock. The stop calls reach existing
 * channels but do not remove them; only Dispose clears them.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.EtherDreamBridge;

/// <summary>Unabhängiger Ether-Dream-Kanal je verbundener Ziel-IP.</summary>
internal sealed class EtherDreamDeviceManager : IBridgeDeviceManager, IDisposable
{
    private readonly BridgeLogger _logger;
    private readonly object _sync = new();
    private readonly Dictionary<string, EtherDreamDeviceInfo> _knownDevices =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EtherDreamDeviceChannel> _channels =
        new(StringComparer.OrdinalIgnoreCase);
    private bool _outputActive;
    private bool _disposed;

    internal EtherDreamDeviceManager(BridgeLogger logger)
    {
        _logger = logger;
    }

    public async Task<IReadOnlyList<BridgeDeviceDescriptor>> ScanAsync(
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Results of this one scan are gathered locally so the receive loop needs no lock, and a
        // device that broadcasts several times keeps only its latest packet.
        Dictionary<string, EtherDreamDeviceInfo> found = new(StringComparer.OrdinalIgnoreCase);
        using UdpClient udp = new(AddressFamily.InterNetwork);
        // ReuseAddress lets the bind succeed while another socket is already bound to the same
        // broadcast port.
        udp.Client.SetSocketOption(
            SocketOptionLevel.Socket,
            SocketOptionName.ReuseAddress,
            true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, EtherDreamProtocol.BroadcastPort));
        using CancellationTokenSource scanTimeout = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        // The linked source ends the scan after 1.8 seconds, or earlier if the caller cancels.
        scanTimeout.CancelAfter(TimeSpan.FromMilliseconds(1800));
        while (!scanTimeout.IsCancellationRequested)
        {
            try
            {
                UdpReceiveResult result = await udp.ReceiveAsync(scanTimeout.Token)
                    .ConfigureAwait(false);
                EtherDreamDeviceInfo device = EtherDreamDeviceInfo.Parse(
                    result.Buffer,
                    result.RemoteEndPoint.Address);
                found[device.Address] = device;
            }
            catch (OperationCanceledException) when (scanTimeout.IsCancellationRequested)
            {
                // Either timeout or caller cancellation lands here, so the scan returns what was
                // heard so far instead of throwing.
                break;
            }
            catch (Exception ex)
            {
                // A malformed packet or other receive error is logged and skipped, so one bad
                // sender does not end the scan.
                _logger.Write("WARN", "Ether Dream discovery packet ignored: " + ex.Message);
            }
        }
        // Scanned devices are merged rather than replacing the table, so entries from earlier
        // scans and addresses resolved by ResolveDevice stay known.
        lock (_sync)
        {
            foreach (EtherDreamDeviceInfo device in found.Values)
            {
                _knownDevices[device.Address] = device;
            }
        }
        _logger.Write("INFO", $"Ether Dream discovery found {found.Count} device(s).");
        return found.Values.OrderBy(device => device.IpAddress.ToString(), StringComparer.OrdinalIgnoreCase)
            .Select(device => device.ToDescriptor())
            .ToArray();
    }

    public void SetOutputActive(bool active)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_sync)
        {
            _outputActive = active;
            // Deactivating stops every existing channel but keeps it, so the next frame for that
            // address reuses the same channel.
            if (!active)
            {
                foreach (EtherDreamDeviceChannel channel in _channels.Values)
                {
                    channel.StopOutput();
                }
            }
        }
    }

    public void UpdateFrame(BridgeFrameMessage frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Frames without an address are dropped silently.
        if (string.IsNullOrWhiteSpace(frame.DeviceAddress))
        {
            return;
        }
        EtherDreamDeviceChannel channel;
        lock (_sync)
        {
            // Any frame marks output active again, even after SetOutputActive(false) or StopAll.
            _outputActive = true;
            if (!_channels.TryGetValue(frame.DeviceAddress, out channel!))
            {
                // ResolveDevice runs under the lock because it may write to _knownDevices; if it
                // throws for an unparsable address, no channel is added and the exception reaches
                // the caller.
                channel = new EtherDreamDeviceChannel(
                    ResolveDevice(frame.DeviceAddress),
                    _logger);
                _channels.Add(frame.DeviceAddress, channel);
            }
        }
        // The lock is not held while the channel takes the frame.
        channel.Update(
            frame.Points,
            frame.ScannerPps,
            frame.ReleaseAtMonotonicMilliseconds);
    }

    public void StopDevice(string address)
    {
        EtherDreamDeviceChannel? channel;
        lock (_sync)
        {
            // An unknown address is ignored.
            _channels.TryGetValue(address, out channel);
        }
        channel?.StopOutput();
    }

    public void StopAll()
    {
        lock (_sync)
        {
            _outputActive = false;
            foreach (EtherDreamDeviceChannel channel in _channels.Values)
            {
                channel.StopOutput();
            }
        }
    }

    private EtherDreamDeviceInfo ResolveDevice(string address)
    {
        if (_knownDevices.TryGetValue(address, out EtherDreamDeviceInfo? known))
        {
            return known;
        }
        const string prefix = "etherdream:";
        string raw = address.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? address[prefix.Length..]
            : address;
        if (!IPAddress.TryParse(raw.Trim(), out IPAddress? ip))
        {
            throw new InvalidDataException($"Ungültige Ether-Dream-Adresse '{address}'.");
        }
        EtherDreamDeviceInfo synthetic = new(
            address,
            ip,
            ip.ToString(),
            0,
            0,
            1800,
            100_000);
        _knownDevices[address] = synthetic;
        return synthetic;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set before taking the lock, so a second call returns at once, and ScanAsync,
        // SetOutputActive and UpdateFrame throw ObjectDisposedException afterwards.
        _disposed = true;
        lock (_sync)
        {
            foreach (EtherDreamDeviceChannel channel in _channels.Values)
            {
                channel.Dispose();
            }
            _channels.Clear();
            _knownDevices.Clear();
        }
    }
}
