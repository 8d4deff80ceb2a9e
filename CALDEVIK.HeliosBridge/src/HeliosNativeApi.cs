using System.Runtime.InteropServices;
using System.Text;

namespace CALDEVIK.HeliosBridge;

/// <summary>
/// Standard Helios point: 12-bit position, 8-bit colour and intensity. Arrays are passed to
/// WriteFrame as raw memory, so fields must keep this order and size.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct HeliosPoint
{
    internal ushort X;
    internal ushort Y;
    internal byte R;
    internal byte G;
    internal byte B;
    internal byte I;
}

/// <summary>
/// 16-bit position and colour point for WriteFrameHighResolution; it has no intensity channel.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct HeliosPointHighResolution
{
    internal ushort X;
    internal ushort Y;
    internal ushort R;
    internal ushort G;
    internal ushort B;
}

/// <summary>
/// The exported C functions of the Helios SDK library. Loading throws if the library or any export
/// is missing.
/// </summary>
internal sealed class HeliosNativeApi : IDisposable
{
    private readonly IntPtr _library;
    private readonly IntDelegate _openDevices;
    private readonly IntDelegate _closeDevices;
    private readonly DeviceDelegate _getIsUsb;
    private readonly GetNameDelegate _getName;
    private readonly DeviceDelegate _getFirmwareVersion;
    private readonly DeviceDelegate _getSupportsHigherResolutions;
    private readonly DeviceDelegate _getStatus;
    private readonly SetShutterDelegate _setShutter;
    private readonly WriteFrameDelegate _writeFrame;
    private readonly WriteFrameHighResolutionDelegate _writeFrameHighResolution;
    private readonly DeviceDelegate _stop;
    private bool _disposed;

    internal HeliosNativeApi(string libraryPath)
    {
        _library = NativeLibrary.Load(libraryPath);
        _openDevices = GetRequired<IntDelegate>("OpenDevices");
        _closeDevices = GetRequired<IntDelegate>("CloseDevices");
        _getIsUsb = GetRequired<DeviceDelegate>("GetIsUsb");
        _getName = GetRequired<GetNameDelegate>("GetName");
        _getFirmwareVersion = GetRequired<DeviceDelegate>("GetFirmwareVersion");
        _getSupportsHigherResolutions = GetRequired<DeviceDelegate>("GetSupportsHigherResolutions");
        _getStatus = GetRequired<DeviceDelegate>("GetStatus");
        _setShutter = GetRequired<SetShutterDelegate>("SetShutter");
        _writeFrame = GetRequired<WriteFrameDelegate>("WriteFrame");
        _writeFrameHighResolution = GetRequired<WriteFrameHighResolutionDelegate>("WriteFrameHighResolution");
        _stop = GetRequired<DeviceDelegate>("Stop");
    }

    /// <summary>Number of USB and IDN devices found; negative on error.</summary>
    internal int OpenDevices() => _openDevices();

    internal bool IsUsb(uint index) => _getIsUsb(index) > 0;

    /// <summary>The SDK fills at most 32 bytes, NUL-terminated.</summary>
    internal string GetName(uint index)
    {
        var buffer = new byte[32];
        _getName(index, buffer);
        var length = Array.IndexOf(buffer, (byte)0);
        return Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length);
    }

    internal int GetFirmwareVersion(uint index) => _getFirmwareVersion(index);

    internal bool SupportsHighResolution(uint index) => _getSupportsHigherResolutions(index) > 0;

    /// <summary>1 when the device takes another frame, 0 when not yet, negative on error.</summary>
    internal int GetStatus(uint index) => _getStatus(index);

    internal int SetShutter(uint index, bool open) => _setShutter(index, open);

    // Flags 0: the frame waits for the current one to finish and repeats until the next arrives.
    internal int WriteFrame(uint index, int pps, HeliosPoint[] points) =>
        _writeFrame(index, pps, 0, points, points.Length);

    internal int WriteFrameHighResolution(uint index, int pps, HeliosPointHighResolution[] points) =>
        _writeFrameHighResolution(index, pps, 0, points, points.Length);

    internal int Stop(uint index) => _stop(index);

    private T GetRequired<T>(string name) where T : Delegate
    {
        if (!NativeLibrary.TryGetExport(_library, name, out var address)) throw new MissingMethodException("Die Helios-Bibliothek exportiert " + name + " nicht.");
        return Marshal.GetDelegateForFunctionPointer<T>(address);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _closeDevices(); } catch { }
        try { NativeLibrary.Free(_library); } catch { }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int IntDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeviceDelegate(uint dacNum);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetNameDelegate(uint dacNum, [Out] byte[] name);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetShutterDelegate(uint dacNum, [MarshalAs(UnmanagedType.I1)] bool shutterValue);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int WriteFrameDelegate(uint dacNum, int pps, byte flags, [In] HeliosPoint[] points, int numOfPoints);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int WriteFrameHighResolutionDelegate(uint dacNum, int pps, byte flags, [In] HeliosPointHighResolution[] points, int numOfPoints);
}
