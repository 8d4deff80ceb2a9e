namespace LorriVel.Hardware.Bridge;

/// <summary>
/// Outcome of one frame batch: how many frames the bridges accepted, how many failed, and the
/// failure messages.
/// </summary>
internal sealed record DacBridgeUpdateResult(
    int SubmittedFrames,
    int FailedFrames,
    IReadOnlyList<string> Errors);
