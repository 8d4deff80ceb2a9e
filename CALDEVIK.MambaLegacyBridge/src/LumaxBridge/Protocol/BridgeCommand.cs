/*
 * Assigns each bridge command a fixed 16-bit unsigned code, numbered one through nine.
 */
using System.Buffers.Binary;
using System.IO.Pipes;

namespace CALDEVIK.LumaxBridge.Protocol;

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
