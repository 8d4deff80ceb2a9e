/*
 * Six device states; Inactive is value 0, the default for an unset state.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;

namespace LorriVel.Services.SynqRay;

internal enum SynqRayDeviceState
{
    Inactive,
    Waiting,
    Stable,
    Warning,
    Recovering,
    Fault
}
