/*
 * Holds a discovered DAC's identity fields and composes a one-line label from them.
 */
namespace LorriVel.Hardware;

public sealed class DetectedDacDevice
{
    public string DisplayLabel
    {
        get
        {
            var name = string.IsNullOrWhiteSpace(Name) ? Kind : Name;
            // Kind is dropped when empty or already used as the name, so an empty Name, Kind "X",
            // Address "A" and no serial give "X · A".
            var kind = string.IsNullOrWhiteSpace(Kind) || string.Equals(name, Kind, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : $" · {Kind}";
            var serial = string.IsNullOrWhiteSpace(Serial) ? string.Empty : $" · S/N {Serial}";
            return $"{name}{kind} · {Address}{serial}";
        }
    }

    public string Address { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Firmware { get; init; } = string.Empty;
    public string Serial { get; init; } = string.Empty;
}
