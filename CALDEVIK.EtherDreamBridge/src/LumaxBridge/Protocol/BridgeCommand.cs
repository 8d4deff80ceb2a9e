/*
 * Assigns each command that a bridge client can issue a fixed ushort code from 1 to 9.
 */
using System.Buffers.Binary;

namespace CALDEVIK.LumaxBridge.Protocol;

/// <summary>Von der x64-Oberfläche aus aufrufbare Bridge-Kommandos.</summary>
internal enum BridgeCommand : ushort
{
    Ping = 1,
    ScanDevices = 2,
    SetOutputActive = 3,
    UpdateFrame = 4,
    StopDevice = 5,
    StopAll = 6,
    Shutdown = 7,
    ScanShowNetDevices = 8,
    ScanUsbDevices = 9,
}
