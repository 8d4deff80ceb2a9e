/*
 * Turns bridge requests into calls on Mamba MLD driver libraries. Scanning and unknown-address
 * frames run DiscoverDrivers, which loads each .mld file found by MambaDriverDiscovery once and
 * adds one endpoint per reported device under the address "mamba:{driverId}:{index}". Frames are
 * converted from BridgePoint20 to MambaMldPoint and drawn on the endpoint's driver channel only
 * while output is active. Every public operation takes the same lock, so driver calls never
 * overlap. Dispose halts and unloads every driver and empties both maps.
 */
using System.Security.Cryptography;
using System.Text;
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.MambaLegacyBridge;

internal sealed class MambaLegacyDeviceManager : IDisposable, IBridgeDeviceManager
{
    private readonly BridgeLogger _logger;
    /// <summary>
    /// Endpoints by address, matched case-insensitively; each refers to its driver through
    /// DriverPath, the key of _drivers.
    /// </summary>
    private readonly Dictionary<string, MambaLegacyEndpoint> _endpoints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Loaded drivers by full path; a path stored here is skipped by later discoveries, so its
    /// device count is read only once.
    /// </summary>
    private readonly Dictionary<string, MambaMldNativeApi> _drivers = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    /// <summary>
    /// Starts false, so frames are dropped until SetOutputActive(true) is called.
    /// </summary>
    private bool _outputActive;
    private bool _disposed;

    internal MambaLegacyDeviceManager(BridgeLogger logger) => _logger = logger;

    internal IReadOnlyList<BridgeDeviceDescriptor> ScanDevices()
    {
        lock (_sync)
        {
            // Endpoints are only ever added until Dispose, so the result lists every device seen
            // by this or any earlier scan, sorted by display name.
            DiscoverDrivers();
            return _endpoints.Values.OrderBy(endpoint => endpoint.DisplayName, StringComparer.OrdinalIgnoreCase).Select(endpoint => new BridgeDeviceDescriptor
            {
                Address = endpoint.Address,
                Name = endpoint.DisplayName,
                Kind = endpoint.Kind,
                Firmware = "MLD legacy driver",
                Serial = endpoint.DriverId
            }).ToArray();
        }
    }

    /// <summary>
    /// Runs the scan synchronously and does not observe the token.
    /// </summary>
    public Task<IReadOnlyList<BridgeDeviceDescriptor>> ScanAsync(CancellationToken cancellationToken) => Task.FromResult(ScanDevices());

    public void SetOutputActive(bool active)
    {
        lock (_sync)
        {
            _outputActive = active;
            // Turning output off also halts every loaded driver.
            if (!active) StopAllCore();
        }
    }

    public void UpdateFrame(BridgeFrameMessage frame)
    {
        lock (_sync)
        {
            if (!_outputActive) return;
            // An unknown address gets one rediscovery before the frame fails with an IOException.
            if (!_endpoints.TryGetValue(frame.DeviceAddress, out var endpoint))
            {
                DiscoverDrivers();
                if (!_endpoints.TryGetValue(frame.DeviceAddress, out endpoint))
                    throw new IOException($"Mamba-Legacy-Gerät '{frame.DeviceAddress}' wurde nicht gefunden.");
            }
            // Endpoints are added only after their driver is stored, and both maps are cleared
            // together, so this lookup finds the driver.
            var driver = _drivers[endpoint.DriverPath];
            var points = ConvertPoints(frame.Points);
            // DeviceIndex is below 32 because GetDeviceCount caps the count, so the cast to a
            // channel number keeps its value.
            driver.Draw((ushort)endpoint.DeviceIndex, points, frame.ScannerPps);
        }
    }

    public void StopDevice(string address)
    {
        lock (_sync)
        {
            // An unknown address, or one without a loaded driver, is ignored.
            if (_endpoints.TryGetValue(address, out var endpoint) && _drivers.TryGetValue(endpoint.DriverPath, out var driver))
                driver.Stop((ushort)endpoint.DeviceIndex);
        }
    }

    public void StopAll()
    {
        lock (_sync) StopAllCore();
    }

    private void StopAllCore()
    {
        foreach (var driver in _drivers.Values) driver.StopAll();
    }

    private void DiscoverDrivers()
    {
        foreach (var driverPath in MambaDriverDiscovery.FindDriverFiles())
        {
            if (_drivers.ContainsKey(driverPath)) continue;
            try
            {
                var driver = new MambaMldNativeApi(driverPath, _logger);
                var count = driver.GetDeviceCount();
                // A driver with no devices is unloaded and not stored, so the next discovery loads
                // and asks it again.
                if (count <= 0) { driver.Dispose(); continue; }
                _drivers[driverPath] = driver;
                // The same file yields the same id every run, so addresses stay the same across
                // restarts.
                var driverId = CreateStableDriverId(driverPath);
                var family = GetFamilyName(driverPath);
                for (var index = 0; index < count; index++)
                {
                    // Addresses use the zero-based index while display names count from one: index
                    // 0 gives "...:0" and "#1".
                    var address = $"mamba:{driverId}:{index}";
                    _endpoints[address] = new MambaLegacyEndpoint(address, driverPath, driverId, index, $"{GetDeviceDisplayName(family)} #{index + 1}", "Mamba MLD");
                }
                _logger.Write("INFO", $"{Path.GetFileName(driverPath)}: {count} device(s)");
            }
            catch (Exception exception) { _logger.Write("WARN", driverPath + ": " + exception.Message); }
        }
    }

    /// <summary>
    /// Maps each coordinate from 0..65535 onto 0..4095 (the factor is 4095/65535), e.g. 65535 gives
    /// 4095 and 32768 gives 2047.53, rounded to 2048; anything outside is clamped. Colors and
    /// intensity keep their high byte, so 0x80FF becomes 128.
    /// </summary>
    private static MambaMldPoint[] ConvertPoints(BridgePoint20[] source)
    {
        var points = new MambaMldPoint[source.Length];
        for (var index = 0; index < source.Length; index++)
        {
            var point = source[index];
            // Blank points get zero color and intensity, whatever their stored values.
            var blank = point.IsBlank;
            points[index] = new MambaMldPoint
            {
                X = (ushort)Math.Clamp((int)Math.Round(point.X * 0.06248569466697185), 0, 4095),
                Y = (ushort)Math.Clamp((int)Math.Round(point.Y * 0.06248569466697185), 0, 4095),
                Z = 0,
                R = blank ? (byte)0 : (byte)(point.R >> 8),
                G = blank ? (byte)0 : (byte)(point.G >> 8),
                B = blank ? (byte)0 : (byte)(point.B >> 8),
                Intensity = blank ? (byte)0 : (byte)(point.I >> 8),
                RepeatPoint = 0
            };
        }
        return points;
    }

    private static string GetDeviceDisplayName(string family)
    {
        // Shortens the combined USB family label that GetFamilyName returns.
        if (family.StartsWith("MediaLas USB Box /", StringComparison.OrdinalIgnoreCase))
            return "MediaLas USB-Familie";
        return family;
    }

    /// <summary>
    /// Checks run in order, so a path matching both EasyLase and NetPort is named EasyLase; without
    /// a match the file name without extension is used.
    /// </summary>
    private static string GetFamilyName(string path)
    {
        var name = Path.GetFileName(path);
        var fullPath = Path.GetFullPath(path);
        if (name.Contains("EasyLase", StringComparison.OrdinalIgnoreCase) || fullPath.Contains("EasyLase", StringComparison.OrdinalIgnoreCase)) return "EasyLase";
        if (name.Contains("NetPort", StringComparison.OrdinalIgnoreCase) || name.Contains("NetLase", StringComparison.OrdinalIgnoreCase) || fullPath.Contains("NetPort", StringComparison.OrdinalIgnoreCase) || fullPath.Contains("NetLase", StringComparison.OrdinalIgnoreCase)) return "NetLase / NetPort";
        if (name.Contains("MLUSB", StringComparison.OrdinalIgnoreCase) || name.Contains("HyperPort", StringComparison.OrdinalIgnoreCase) || name.Contains("QuickPort", StringComparison.OrdinalIgnoreCase) || fullPath.Contains("HyperPort", StringComparison.OrdinalIgnoreCase) || fullPath.Contains("QuickPort", StringComparison.OrdinalIgnoreCase) || fullPath.Contains("USB-Box", StringComparison.OrdinalIgnoreCase) || fullPath.Contains("USB Box", StringComparison.OrdinalIgnoreCase)) return "MediaLas USB Box / HyperPort / HyperPort PRO / QuickPort";
        return Path.GetFileNameWithoutExtension(name);
    }

    private static string CreateStableDriverId(string path)
    {
        // Upper-casing the full path gives the same hash for any letter case; the first 6 bytes
        // become 12 uppercase hex characters.
        var data = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()));
        return Convert.ToHexString(data.AsSpan(0, 6));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_sync)
        {
            // Channels are halted before their libraries are freed.
            StopAllCore();
            foreach (var driver in _drivers.Values) driver.Dispose();
            _drivers.Clear();
            _endpoints.Clear();
        }
    }

    private sealed record MambaLegacyEndpoint(string Address, string DriverPath, string DriverId, int DeviceIndex, string DisplayName, string Kind);
}
