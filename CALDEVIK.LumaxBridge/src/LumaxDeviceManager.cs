using System.IO;
using System.Runtime.InteropServices;
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.LumaxBridge;

/// <summary>
/// Owns lumax.dll and one output channel per Lumax card. Cards are addressed "usb:&lt;n&gt;", where n is
/// the physical device number the DLL counts from 1.
/// </summary>
internal sealed class LumaxDeviceManager : IBridgeDeviceManager, IDisposable
{
    private readonly BridgeLogger _logger;
    /// <summary>
    /// Null when lumax.dll failed to load; scans then report no devices and frames fail.
    /// </summary>
    private readonly LumaxApi? _api;
    private readonly object _sync = new();
    /// <summary>Scanned addresses and their physical device numbers.</summary>
    private readonly Dictionary<string, int> _devices = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, OutputDeviceChannel> _channels = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    internal LumaxDeviceManager(BridgeLogger logger)
    {
        _logger = logger;
        var path = Path.Combine(AppContext.BaseDirectory, "lumax.dll");
        try
        {
            _api = new LumaxApi(path);
        }
        catch (Exception exception)
        {
            logger.Write("WARN", "lumax.dll unavailable: " + exception.Message);
        }
    }

    public Task<IReadOnlyList<BridgeDeviceDescriptor>> ScanAsync(CancellationToken cancellationToken) =>
        Task.FromResult(ScanDevices());

    private IReadOnlyList<BridgeDeviceDescriptor> ScanDevices()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_api is null) return Array.Empty<BridgeDeviceDescriptor>();
        lock (_sync)
        {
            // The public API only reports how many cards are attached, so every card is addressed
            // by its number; a network address cannot be told from it.
            var count = _api.GetPhysicalDevices();
            _devices.Clear();
            for (var number = 1; number <= count; number++) _devices[$"usb:{number}"] = number;
            _logger.Write("INFO", $"lumax.dll found {count} device(s).");
            return _devices.Select(device => new BridgeDeviceDescriptor
            {
                Address = device.Key,
                Name = $"Lumax #{device.Value}",
                Kind = "Lumax USB",
            }).ToArray();
        }
    }

    public void SetOutputActive(bool active)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!active) StopAll();
    }

    public void UpdateFrame(BridgeFrameMessage frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_api is null)
            throw new InvalidOperationException("Lumax-Ausgabe nicht möglich: lumax.dll fehlt neben der Bridge.");

        OutputDeviceChannel? channel;
        lock (_sync)
        {
            if (!_channels.TryGetValue(frame.DeviceAddress, out channel))
            {
                // An unknown address triggers one more scan, so a card attached after the last
                // scan can start drawing.
                if (!_devices.ContainsKey(frame.DeviceAddress)) ScanDevices();
                if (!_devices.TryGetValue(frame.DeviceAddress, out var number))
                    throw new InvalidOperationException("Lumax-Gerät '" + frame.DeviceAddress + "' wurde nicht gefunden.");
                var api = _api;
                channel = new OutputDeviceChannel(
                    frame.DeviceAddress,
                    // Channel 0 opens the card's laser output.
                    () => api.OpenDevice(number, 0),
                    api.SendFrame,
                    api.WaitForBuffer,
                    api.StopFrame,
                    api.CloseDevice,
                    // The API has no shutter call; StopFrame blanks the output.
                    null,
                    _logger);
                _channels.Add(frame.DeviceAddress, channel);
            }
        }

        channel.Update(frame.Points, frame.ScannerPps, frame.ReleaseAtMonotonicMilliseconds);
    }

    public void StopDevice(string address)
    {
        OutputDeviceChannel? channel;
        lock (_sync) _channels.TryGetValue(address, out channel);
        channel?.StopOutput();
    }

    public void StopAll()
    {
        lock (_sync)
        {
            foreach (var channel in _channels.Values) channel.StopOutput();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_sync)
        {
            foreach (var channel in _channels.Values) channel.Dispose();
            _channels.Clear();
            _devices.Clear();
        }
        // The library is freed only after every channel has closed its card.
        _api?.Dispose();
    }

    /// <summary>One point as lumax.dll takes it: nine 16-bit values.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LumaxPoint
    {
        internal ushort X, Y, R, G, B, DeepBlue, Yellow, Intensity, Ttl;
    }

    /// <summary>The exports of lumax.dll the channels and the scan use (stdcall; 0 means success).</summary>
    private sealed class LumaxApi : IDisposable
    {
        private readonly IntPtr _library;
        private readonly GetPhysicalDevicesDelegate _getPhysicalDevices;
        private readonly OpenDeviceDelegate _openDevice;
        private readonly SendFrameDelegate _sendFrame;
        private readonly WaitForBufferDelegate _waitForBuffer;
        private readonly HandleDelegate _stopFrame;
        private readonly HandleDelegate _closeDevice;

        internal LumaxApi(string path)
        {
            _library = NativeLibrary.Load(path);
            try
            {
                _getPhysicalDevices = Get<GetPhysicalDevicesDelegate>("Lumax_GetPhysicalDevices");
                _openDevice = Get<OpenDeviceDelegate>("Lumax_OpenDevice");
                _sendFrame = Get<SendFrameDelegate>("Lumax_SendFrame");
                _waitForBuffer = Get<WaitForBufferDelegate>("Lumax_WaitForBuffer");
                _stopFrame = Get<HandleDelegate>("Lumax_StopFrame");
                _closeDevice = Get<HandleDelegate>("Lumax_CloseDevice");
            }
            catch
            {
                NativeLibrary.Free(_library);
                throw;
            }
        }

        internal int GetPhysicalDevices() => _getPhysicalDevices();

        /// <summary>Returns the card's handle, or 0 when it cannot be opened.</summary>
        internal int OpenDevice(int physicalDevice, int channel) => _openDevice(physicalDevice, channel);

        internal bool SendFrame(int handle, BridgePoint20[] points, int pps)
        {
            // Deep blue and yellow stay dark: the player sends red, green, blue and intensity only.
            var native = new LumaxPoint[points.Length];
            for (var index = 0; index < points.Length; index++)
            {
                var point = points[index];
                native[index] = new LumaxPoint { X = point.X, Y = point.Y, R = point.R, G = point.G, B = point.B, Intensity = point.I };
            }
            return _sendFrame(handle, native, native.Length, pps, 0, out _) == 0;
        }

        internal bool WaitForBuffer(int handle, int timeoutMs, out int timeToWait, out bool changed)
        {
            var result = _waitForBuffer(handle, timeoutMs, out timeToWait, out var bufferChanged);
            changed = bufferChanged != 0;
            return result == 0;
        }

        internal bool StopFrame(int handle) => _stopFrame(handle) == 0;

        internal void CloseDevice(int handle) => _closeDevice(handle);

        private T Get<T>(string name) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));

        public void Dispose() => NativeLibrary.Free(_library);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetPhysicalDevicesDelegate();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int OpenDeviceDelegate(int physicalDevice, int channel);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SendFrameDelegate(int handle, [In] LumaxPoint[] points, int numOfPoints, int scanSpeed, int updateMode, out int timeToWait);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int WaitForBufferDelegate(int handle, int timeout, out int timeToWait, out int bufferChanged);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int HandleDelegate(int handle);
    }
}
