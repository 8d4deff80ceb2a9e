/*
 * Holds a zone configuration and two read-only network snapshots. Each zone setter clamps its
 * value into a fixed range and raises change notifications. An Index change also announces its
 * derived label, so bindings refresh both.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriVel.Models;

public sealed class SafetyZoneConfig : ObservableObject
{
    private int _index;
    private bool _visible;
    private double _x = 250;
    private double _y = 450;
    private double _width = 700;
    private double _height = 250;
    private double _yaw;
    private double _offsetZ = -6;
    private double _dimStrength = 0.2;
    private string _mode = "Dim";

    public int Index
    {
        get => _index;
        set
        {
            // SelectionLabel is computed from Index, so it is re-announced only when SetProperty
            // returns true.
            if (SetProperty(ref _index, value))
            {
                OnPropertyChanged(nameof(SelectionLabel));
            }
        }
    }

    public bool Visible
    {
        get => _visible;
        set => SetProperty(ref _visible, value);
    }

    public double X
    {
        get => _x;
        // Out-of-range input is stored clamped, e.g. setting 2000 stores 1280.
        set => SetProperty(ref _x, Math.Clamp(value, -1280, 1280));
    }

    public double Y
    {
        get => _y;
        set => SetProperty(ref _y, Math.Clamp(value, -760, 760));
    }

    public double Width
    {
        get => _width;
        set => SetProperty(ref _width, Math.Clamp(value, 10, 2560));
    }

    public double Height
    {
        get => _height;
        set => SetProperty(ref _height, Math.Clamp(value, 10, 1520));
    }

    public double Yaw
    {
        get => _yaw;
        set => SetProperty(ref _yaw, Math.Clamp(value, -180, 180));
    }

    public double OffsetZ
    {
        get => _offsetZ;
        // The offset always stays negative: -1 becomes -2 and -20 becomes -18.
        set => SetProperty(ref _offsetZ, Math.Clamp(value, -18, -2));
    }

    public double DimStrength
    {
        get => _dimStrength;
        set => SetProperty(ref _dimStrength, Math.Clamp(value, 0, 1));
    }

    public string Mode
    {
        get => _mode;
        // Null falls back to the field's starting default.
        set => SetProperty(ref _mode, value ?? "Dim");
    }

    /// <summary>
    /// Left out of JSON because it is rebuilt from Index.
    /// </summary>
    [JsonIgnore]
    public string SelectionLabel => $"Zone {Index}";
}

public sealed class LaserNetworkStatus
{
    public int LaserId { get; init; }
    public LaserReachability State { get; init; }
    public string LastIpSegment { get; init; } = string.Empty;
    public long RoundtripMilliseconds { get; init; }
}

public sealed class NetworkLoadSnapshot
{
    public double BitsPerSecond { get; init; }
    public double LinkBitsPerSecond { get; init; }
    /// <summary>
    /// A zero or negative link rate gives 0 instead of dividing. Otherwise 50,000 bps over 100,000
    /// bps gives 50, capped at 999.
    /// </summary>
    public double UtilizationPercent => LinkBitsPerSecond <= 0
        ? 0
        : Math.Clamp(BitsPerSecond / LinkBitsPerSecond * 100, 0, 999);
}
