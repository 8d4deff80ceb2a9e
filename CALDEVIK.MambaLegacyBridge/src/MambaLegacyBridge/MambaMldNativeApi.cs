/*
 * Loads one MLD driver library, binds its stdcall exports to delegates and registers with it to
 * obtain a handle for later calls. Draw puts the device and then the channel into a ready state
 * once each, sends a parameter block with the point rate, and passes the frame as a pinned array
 * of 16-byte point records. Stop and StopAll halt output and forget which channels were started,
 * so the next Draw starts them again. Dispose halts output and frees the library.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CALDEVIK.MambaLegacyBridge;

/// <summary>
/// Pack = 1 and Size = 16 give a fixed 16-byte record in field order (the last byte is padding).
/// Fields must not be reordered or resized, since arrays are passed to MLDraw as raw memory.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
internal struct MambaMldPoint
{
    /// <summary>
    /// Byte offsets: X 0, Y 2, Z 4, R 6, G 7, B 8, reserved 9 to 11, Intensity 12, reserved 13,
    /// RepeatPoint 14, and padding at 15.
    /// </summary>
    internal ushort X;
    internal ushort Y;
    internal ushort Z;
    internal byte R;
    internal byte G;
    internal byte B;
    internal byte Reserved1;
    internal byte Reserved2;
    internal byte Reserved3;
    internal byte Intensity;
    internal byte Reserved4;
    internal byte RepeatPoint;
}

internal sealed class MambaMldNativeApi : IDisposable
{
    /// <summary>
    /// Handle from NativeLibrary.Load; freed by Dispose, or by the constructor when a required
    /// export is missing or registration fails.
    /// </summary>
    private readonly IntPtr _library;
    private readonly MLRegisterDriverDelegate _registerDriver;
    private readonly MLDevicePresentDelegate _devicePresent;
    /// <summary>
    /// Null when the library lacks MLNumDevices; GetDeviceCount then reports one device.
    /// </summary>
    private readonly MLNumDevicesDelegate? _numDevices;
    private readonly MLInitDeviceDelegate _initDevice;
    private readonly MLInitShowDelegate _initShow;
    private readonly MLDrawDelegate _draw;
    private readonly MLHaltShowDelegate _haltShow;
    private readonly MLHaltDelegate _halt;
    private readonly MLParamsDelegate _params;
    private readonly BridgeLogger _logger;
    /// <summary>
    /// Channels on which MLInitShow succeeded since they were last stopped.
    /// </summary>
    private readonly HashSet<ushort> _initializedChannels = new();
    /// <summary>
    /// Set once MLInitDevice succeeds and never reset, not even by StopAll.
    /// </summary>
    private bool _deviceInitialized;
    private bool _disposed;

    /// <summary>
    /// Loading throws if the library or any required export is missing, and frees the library
    /// again when it was loaded. Only MLNumDevices is optional.
    /// </summary>
    internal MambaMldNativeApi(string path, BridgeLogger logger)
    {
        DriverPath = Path.GetFullPath(path);
        _logger = logger;
        // Throws if the file cannot be loaded as a native library.
        _library = NativeLibrary.Load(DriverPath);
        _registerDriver = GetRequired<MLRegisterDriverDelegate>("MLRegisterDriver");
        _devicePresent = GetRequired<MLDevicePresentDelegate>("MLDevicePresent");
        _numDevices = GetOptional<MLNumDevicesDelegate>("MLNumDevices");
        _initDevice = GetRequired<MLInitDeviceDelegate>("MLInitDevice");
        _initShow = GetRequired<MLInitShowDelegate>("MLInitShow");
        _draw = GetRequired<MLDrawDelegate>("MLDraw");
        _haltShow = GetRequired<MLHaltShowDelegate>("MLHaltShow");
        _halt = GetRequired<MLHaltDelegate>("MLHalt");
        _params = GetRequired<MLParamsDelegate>("MLParams");

        // AllocHGlobal does not clear memory, so all 256 bytes are zeroed before the buffer is
        // passed and it is freed right after the call.
        var name = Marshal.AllocHGlobal(256);
        try
        {
            for (var index = 0; index < 256; index++) Marshal.WriteByte(name, index, 0);
            Handle = _registerDriver(name);
        }
        finally { Marshal.FreeHGlobal(name); }
        // 0xFFFF from MLRegisterDriver signals failure. The library is freed before this throws.
        if (Handle == ushort.MaxValue) { NativeLibrary.Free(_library); throw new InvalidOperationException(Path.GetFileName(DriverPath) + " konnte nicht registriert werden."); }
    }

    internal string DriverPath { get; }
    internal ushort Handle { get; }

    internal bool DevicePresent()
    {
        try { return _devicePresent(); }
        catch (Exception exception) { _logger.Write("WARN", Path.GetFileName(DriverPath) + " MLDevicePresent: " + exception.Message); return false; }
    }

    internal int GetDeviceCount()
    {
        // Returns 0 when no device is present. A missing or throwing MLNumDevices gives 1, and a
        // count is raised to at least 1 and capped at 32: 0 gives 1, 3 stays 3, 40 gives 32.
        if (!DevicePresent()) return 0;
        if (_numDevices is null) return 1;
        try
        {
            var count = _numDevices(Handle);
            return Math.Clamp(count <= 0 ? 1 : count, 1, 32);
        }
        catch { return 1; }
    }

    internal void EnsureInitialized()
    {
        if (_deviceInitialized) return;
        // 0xFFFF marks failure; the flag stays false then, so the next Draw tries again.
        if (_initDevice(Handle) == ushort.MaxValue) throw new IOException(Path.GetFileName(DriverPath) + ": MLInitDevice fehlgeschlagen (0xFFFF).");
        _deviceInitialized = true;
    }

    /// <summary>
    /// Steps run in a fixed order, device setup, channel setup, parameters, points, and any failed
    /// step throws an IOException that stops the remaining ones.
    /// </summary>
    internal void Draw(ushort channel, ReadOnlySpan<MambaMldPoint> points, int pps)
    {
        EnsureInitialized();
        if (!_initializedChannels.Contains(channel))
        {
            if (!_initShow(Handle, channel)) throw new IOException($"{Path.GetFileName(DriverPath)}: MLInitShow({channel}) fehlgeschlagen.");
            _initializedChannels.Add(channel);
        }

        // Layout: bytes 0 and 1 hold the block length 7, bytes 2 to 5 the rate as an int in
        // machine byte order, byte 6 is zero.
        var parameters = new byte[7];
        BitConverter.GetBytes((ushort)7).CopyTo(parameters, 0);
        // The rate is clamped to 1000..65535, so 500 becomes 1000 and 100000 becomes 65535.
        BitConverter.GetBytes(Math.Clamp(pps, 1000, 65535)).CopyTo(parameters, 2);
        parameters[6] = 0;
        // Pinning keeps the GC from moving the array while the driver reads it; the handle is
        // released even when the call fails.
        var parameterHandle = GCHandle.Alloc(parameters, GCHandleType.Pinned);
        try { if (!_params(Handle, channel, parameterHandle.AddrOfPinnedObject())) throw new IOException($"{Path.GetFileName(DriverPath)}: MLParams({channel}) fehlgeschlagen."); }
        finally { parameterHandle.Free(); }

        // The span is copied to an array so it can be pinned; the count passed is its length, 0
        // for an empty frame.
        var pointArray = points.ToArray();
        var pointHandle = GCHandle.Alloc(pointArray, GCHandleType.Pinned);
        try { if (!_draw(Handle, channel, pointHandle.AddrOfPinnedObject(), pointArray.Length)) throw new IOException($"{Path.GetFileName(DriverPath)}: MLDraw({channel}) fehlgeschlagen."); }
        finally { pointHandle.Free(); }
    }

    internal void Stop(ushort channel)
    {
        // Errors from the driver are swallowed; the channel is forgotten either way, so the next
        // Draw runs MLInitShow again.
        try { _haltShow(Handle, channel); } catch { }
        _initializedChannels.Remove(channel);
    }

    internal void StopAll()
    {
        // Halts the whole library and forgets every channel; the device stays marked as
        // initialized.
        try { _halt(); } catch { }
        _initializedChannels.Clear();
    }

    private T GetRequired<T>(string name) where T : Delegate
    {
        // Only the constructor calls this, so a missing export frees the library before throwing.
        if (!NativeLibrary.TryGetExport(_library, name, out var address)) { NativeLibrary.Free(_library); throw new MissingMethodException(Path.GetFileName(DriverPath) + " exportiert " + name + " nicht."); }
        // The delegate type's StdCall convention and one-byte bool returns must match the export.
        return Marshal.GetDelegateForFunctionPointer<T>(address);
    }

    private T? GetOptional<T>(string name) where T : Delegate
    {
        // Returns null instead of throwing when the export is absent.
        return NativeLibrary.TryGetExport(_library, name, out var address) ? Marshal.GetDelegateForFunctionPointer<T>(address) : null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before cleanup, so a second call does nothing.
        _disposed = true;
        StopAll();
        try { NativeLibrary.Free(_library); } catch { }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate ushort MLRegisterDriverDelegate(IntPtr name);
    /// <summary>
    /// Booleans are marshalled as one byte (I1), not as the 4-byte Win32 BOOL.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)][return: MarshalAs(UnmanagedType.I1)] private delegate bool MLDevicePresentDelegate();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int MLNumDevicesDelegate(ushort handle);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate ushort MLInitDeviceDelegate(ushort handle);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)][return: MarshalAs(UnmanagedType.I1)] private delegate bool MLInitShowDelegate(ushort handle, ushort channel);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)][return: MarshalAs(UnmanagedType.I1)] private delegate bool MLDrawDelegate(ushort handle, ushort channel, IntPtr points, int pointCount);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)][return: MarshalAs(UnmanagedType.I1)] private delegate bool MLHaltShowDelegate(ushort handle, ushort channel);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)][return: MarshalAs(UnmanagedType.I1)] private delegate bool MLHaltDelegate();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)][return: MarshalAs(UnmanagedType.I1)] private delegate bool MLParamsDelegate(ushort handle, ushort channel, IntPtr parameters);
}
