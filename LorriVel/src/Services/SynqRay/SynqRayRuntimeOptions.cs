/*
 * Holds the on/off switch and timing settings, plus a disabled preset and a range-clamped copy.
 */
namespace LorriVel.Services.SynqRay;

internal readonly record struct SynqRayRuntimeOptions(
    bool Enabled,
    int BaseLeadMilliseconds,
    int SafetyMarginMilliseconds)
{
    internal static SynqRayRuntimeOptions Disabled { get; } = new(false, 0, 0);

    internal SynqRayRuntimeOptions Normalize()
    {
        // Returns a copy, so lead 10 becomes 20 and margin 200 becomes 150.
        return this with
        {
            BaseLeadMilliseconds = Math.Clamp(BaseLeadMilliseconds, 20, 500),
            SafetyMarginMilliseconds = Math.Clamp(SafetyMarginMilliseconds, 0, 150)
        };
    }
}
