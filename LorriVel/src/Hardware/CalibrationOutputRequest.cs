/*
 * Immutable request driving one output with a calibration pattern, optionally brightness-limited.
 */
namespace LorriVel.Hardware;

internal sealed record CalibrationOutputRequest(
    int OutputIndex,
    CalibrationPattern Pattern,
    bool ApplySafety,
    double BrightnessLimit,
    int SafetyZoneIndex = 0);
