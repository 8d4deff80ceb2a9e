/*
 * Describes one detected device and derives its address, point and rate limits and display
 * descriptor from whether it is USB or network.
 */
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.HeliosBridge;

internal sealed record HeliosDeviceInfo(
    uint Index,
    bool IsUsb,
    string Name,
    int FirmwareVersion,
    bool SupportsHighResolution)
{
    internal string Address => IsUsb
        ? $"helios:{Index}"
        : $"idn:{Index}";

    /// <summary>
    /// USB devices allow up to 4095 points and 65535 pps, network devices 8192 points and 100000
    /// pps.
    /// </summary>
    internal int MaximumPoints => IsUsb
        ? 4095
        : 8192;

    internal int MaximumPps => IsUsb
        ? 65535
        : 100000;

    internal BridgeDeviceDescriptor ToDescriptor()
    {
        return new BridgeDeviceDescriptor
        {
            Address = Address,
            Name = Name,
            Kind = IsUsb ? "Helios USB" : "IDN Network",
            Serial = $"{(IsUsb ? "USB" : "IDN")}-{Index}",
            Firmware = FormatFirmware()
        };
    }

    private string FormatFirmware()
    {
        // A negative value means no version was read; the manager passes -1 for every network
        // device.
        if (FirmwareVersion < 0)
            return SupportsHighResolution ? "High Resolution" : "";
        if (IsUsb)
            return $"Firmware {FirmwareVersion}";
        // Other versions are read as decimal digit groups, e.g. 10203 gives Firmware 1.2.3.
        var major = FirmwareVersion / 10000;
        var minor = (FirmwareVersion / 100) % 100;
        var patch = FirmwareVersion % 100;
        return $"Firmware {major}.{minor}.{patch}";
    }
}
