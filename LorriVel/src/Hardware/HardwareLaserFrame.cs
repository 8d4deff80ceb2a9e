/*
 * Immutable frame of bridge points for one laser; ReleaseAtMonotonicMilliseconds defaults to 0.
 */
using CALDEVIK.LumaxBridge.Protocol;

namespace LorriVel.Hardware;

internal sealed record HardwareLaserFrame(
    int LaserId,
    string Address,
    string DeviceKind,
    int ScannerPps,
    BridgePoint20[] Points,
    long ReleaseAtMonotonicMilliseconds = 0);
