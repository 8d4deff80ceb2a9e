/*
 * Owns the native Helios library and the per-device output channels. The device list is read once,
 * on the first scan, and cached by address ignoring case. UpdateFrame then creates a channel per
 * address on first use and hands it each frame, while the stop methods forward to those channels.
 * _sync guards the device and channel maps.
 */
using CALDEVIK.LumaxBridge.Protocol;
using System.IO;

namespace CALDEVIK.HeliosBridge;

internal sealed class HeliosDeviceManager : IBridgeDeviceManager, IDisposable
{
    private readonly BridgeLogger _logger;
    private readonly HeliosNativeApi? _api;
    private readonly object _sync = new();
    private readonly Dictionary<string, HeliosDeviceInfo> _devices =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HeliosDeviceChannel> _channels =
        new(StringComparer.OrdinalIgnoreCase);
    private bool _scanned;
    private bool _outputActive;
    private bool _disposed;

    internal HeliosDeviceManager(BridgeLogger logger)
    {
        _logger = logger;
        // The library is loaded from a LaserDlls folder beside the application; if loading fails,
        // _api stays null, scans return nothing and UpdateFrame throws.
        var dllDirectory = Path.Combine(AppContext.BaseDirectory, "LaserDlls");
        var heliosLibraryPath = Path.Combine(
            dllDirectory,
            "HeliosLaserDAC.dll");

        try
        {
            _api = new HeliosNativeApi(heliosLibraryPath);
        }
        catch (Exception exception)
        {
            logger.Write(
                "WARN",
                "Official Helios SDK unavailable: " + exception.Message);
        }
    }

    internal bool IsSdkAvailable => _api is not null;

    public Task<IReadOnlyList<BridgeDeviceDescriptor>> ScanAsync(CancellationToken cancellationToken) => Task.FromResult(ScanDevices());

    internal IReadOnlyList<BridgeDeviceDescriptor> ScanDevices()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_api is null)
            return Array.Empty<BridgeDeviceDescriptor>();

        lock (_sync)
        {
            // Only the first call enumerates devices; later calls return the cached list, so
            // devices attached afterwards are not seen.
            if (!_scanned)
            {
                var detectedCount = _api.OpenDevices();
                _devices.Clear();
                for (uint index = 0; index < detectedCount; index++)
                {
                    var isUsb = _api.IsUsb(index);
                    var device = new HeliosDeviceInfo(
                        index,
                        isUsb,
                        _api.GetName(index),
                        isUsb ? _api.GetFirmwareVersion(index) : -1,
                        _api.SupportsHighResolution(index));
                    _devices[device.Address] = device;
                }
                _scanned = true;
                _logger.Write(
                    "INFO",
                    $"Helios SDK found {_devices.Count} USB/IDN device(s).");
            }

            // USB devices are listed before network ones, each group ordered by index.
            return _devices.Values
                .OrderBy(device => device.IsUsb ? 0 : 1)
                .ThenBy(device => device.Index)
                .Select(device => device.ToDescriptor())
                .ToArray();
        }
    }

    public void SetOutputActive(bool active)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_sync)
        {
            _outputActive = active;
            // Only deactivation acts on the channels; activating changes just the flag.
            if (!active)
            {
                foreach (var channel in _channels.Values)
                    channel.StopOutput();
            }
        }
    }

    public void UpdateFrame(BridgeFrameMessage frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_api is null)
            throw new InvalidOperationException(
                "Helios/IDN-Ausgabe ist vorbereitet, aber HeliosLaserDAC.dll "
                + "und libusb-1.0.dll fehlen im Ordner LaserDlls.");

        HeliosDeviceChannel? channel;
        lock (_sync)
        {
            // ScanDevices takes _sync again while it is already held here, which works because C#
            // locks are reentrant.
            if (!_scanned)
                ScanDevices();
            if (!_devices.TryGetValue(
                    frame.DeviceAddress,
                    out var target))
            {
                throw new InvalidOperationException(
                    "Helios-/IDN-Gerät '" + frame.DeviceAddress + "' wurde nicht gefunden.");
            }

            _outputActive = true;
            // A channel and its worker are created on the first frame for an address and reused
            // afterwards.
            if (!_channels.TryGetValue(frame.DeviceAddress, out channel))
            {
                channel = new HeliosDeviceChannel(_api, target, _logger);
                _channels.Add(frame.DeviceAddress, channel);
            }
        }

        // Called outside the lock so copying and padding the frame does not hold up other callers
        // of this manager.
        channel.Update(
            frame.Points,
            frame.ScannerPps,
            frame.ReleaseAtMonotonicMilliseconds);
    }

    public void StopDevice(string address)
    {
        HeliosDeviceChannel? channel;
        lock (_sync)
        {
            // An address without a channel is ignored.
            _channels.TryGetValue(address, out channel);
        }
        channel?.StopOutput();
    }

    public void StopAll()
    {
        lock (_sync)
        {
            _outputActive = false;
            foreach (var channel in _channels.Values)
                channel.StopOutput();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        lock (_sync)
        {
            // Each channel's Dispose may wait up to two seconds for its worker, and the library is
            // released only after all channels have stopped.
            foreach (var channel in _channels.Values)
                channel.Dispose();
            _channels.Clear();
            _devices.Clear();
        }
        _api?.Dispose();
    }
}
