/*
 * Holds an immutable per-laser record of link state, timing and recovery figures, and turns some
 * of them into German display text.
 */
namespace LorriVel.Services.SynqRay;

internal sealed record SynqRayDeviceSnapshot(
    int LaserId,
    string Address,
    string Kind,
    SynqRayDeviceState State,
    double BridgeRoundTripMilliseconds,
    double NetworkPingMilliseconds,
    double JitterMilliseconds,
    double PacketLossPercent,
    double EstimatedTransportMilliseconds,
    int ManualOffsetMilliseconds,
    int AppliedAdvanceMilliseconds,
    DateTime LastSuccessfulFrameUtc,
    DateTime LastFailureUtc,
    string LastError,
    int RecoveryCount,
    bool HasNetworkPing)
{
    /// <summary>
    /// Each known state gets a German label; any other value falls back to its enum name.
    /// </summary>
    public string StateText => State switch
    {
        SynqRayDeviceState.Inactive => "Inaktiv",
        SynqRayDeviceState.Waiting => "Wartet",
        SynqRayDeviceState.Stable => "Stabil",
        SynqRayDeviceState.Warning => "Warnung",
        SynqRayDeviceState.Recovering => "Wiederanlauf",
        SynqRayDeviceState.Fault => "Fehler",
        _ => State.ToString()
    };

    /// <summary>
    /// Rounds to one decimal, so 12.34 shows as "12.3 ms"; without a network ping it shows
    /// "Bridge".
    /// </summary>
    public string PingText => HasNetworkPing ? $"{NetworkPingMilliseconds:0.0} ms" : "Bridge";
    public string ErrorText => string.IsNullOrWhiteSpace(LastError) ? "—" : LastError;
}
