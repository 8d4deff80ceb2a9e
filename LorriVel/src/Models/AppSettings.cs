/*
 * Holds the persisted settings of a laser show player as change-notifying objects: a top-level
 * settings class with scalar options, a list of per-laser output configurations, and a safety
 * configuration with zones. Nearly every setter clamps, or replaces null or non-finite input,
 * before storing through SetProperty, and uses that call's bool result to raise notices for
 * derived, JSON-ignored properties. EnsureLaserSlots normalizes the laser list to a fixed size,
 * renumbers ids from 1 and flips stored manual offsets once, tracked by SynqRaySettingsVersion.
 * Alias properties marked JsonIgnore forward to a persisted property, so only one value reaches
 * the serialized form.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace LorriVel.Models;

/// <summary>
/// Top-level settings object; it owns the laser list and the safety configuration and exposes each
/// scalar option as a clamped, notifying property.
/// </summary>
public sealed class MiniPlayerSettings : ObservableObject
{
    /// <summary>
    /// Field initializers are the defaults; they skip the setter clamps, but each one lies inside
    /// its setter's range (for example 15 within 5..30, or 70 within 10..99).
    /// </summary>
    private int _previewFps = 15;
    private bool _autoOpenLastShow;
    private string _lastShowFile = string.Empty;
    private double _networkWarningPercent = 70;
    private double _networkCriticalPercent = 85;
    private double _playOutputDelaySeconds;
    private int _hardwareFrameRate = 30;
    private double _calibrationBrightness = 0.05;
    private double _globalZoomPercent = 100;
    private int _networkSimulationLaserCount = 50;
    private int _networkSimulationDurationSeconds = 8;
    private double _networkSimulationLinkMbps;
    private double _networkSimulationLatencyMs = 2;
    private double _networkSimulationJitterMs = 1;
    private double _networkSimulationPacketLossPercent;
    private bool _lanSynchronizationEnabled;
    private int _lanSynchronizationSamples = 12;
    private double _lanSynchronizationSafetyMarginMs = 20;
    private double _lanSynchronizationMaximumCompensationMs = 500;
    private int _synqRayBaseLeadMilliseconds = 80;
    private int _synqRaySafetyMarginMilliseconds = 15;
    private int _synqRayVisionCameraIndex;
    private int _synqRayVisionCameraWidth = 1280;
    private int _synqRayVisionCameraHeight = 720;
    private int _synqRayVisionRequestedFramesPerSecond = 60;
    private int _synqRayVisionReferenceLaserId = 1;
    private int _synqRayVisionRepeats = 5;
    private int _synqRayVisionPulseMilliseconds = 220;
    private int _synqRayVisionSettleMilliseconds = 500;
    private string _lastSynqRayVisionReport = string.Empty;
    private int _synqRaySettingsVersion;
    /// <summary>
    /// After EnsureLaserSlots the list holds exactly the requested count, and the entry at index i
    /// carries LaserId i + 1.
    /// </summary>
    public ObservableCollection<LaserOutputConfig> Lasers { get; set; } = new();
    public SafetyConfiguration Safety { get; set; } = new();
    public int PreviewFps
    {
        get => _previewFps;
        // Out-of-range rates are pinned rather than rejected: 60 is stored as 30, 0 as 5.
        set => SetProperty(ref _previewFps, Math.Clamp(value, 5, 30));
    }
    public bool AutoOpenLastShow
    {
        get => _autoOpenLastShow;
        set => SetProperty(ref _autoOpenLastShow, value);
    }
    public string LastShowFile
    {
        get => _lastShowFile;
        set => SetProperty(ref _lastShowFile, value ?? string.Empty);
    }
    public double NetworkWarningPercent
    {
        get => _networkWarningPercent;
        set => SetProperty(ref _networkWarningPercent, Math.Clamp(value, 10.0, 99.0));
    }
    public double NetworkCriticalPercent
    {
        get => _networkCriticalPercent;
        // The lower bound follows the current warning level: with warning 70, a critical value of
        // 50 is stored as 71. Raising the warning level later does not re-clamp this value, so the
        // order of assignment matters.
        set => SetProperty(ref _networkCriticalPercent, Math.Clamp(value, NetworkWarningPercent + 1, 100.0));
    }
    public double PlayOutputDelaySeconds
    {
        get => _playOutputDelaySeconds;
        // Negative values are accepted, down to -0.5 seconds.
        set => SetProperty(ref _playOutputDelaySeconds, Math.Clamp(value, -0.5, 1.5));
    }
    public int HardwareFrameRate   {
        get => _hardwareFrameRate;
        set => SetProperty(ref _hardwareFrameRate, Math.Clamp(value, 10, 60));
    }
    public double CalibrationBrightness
    {
        get => _calibrationBrightness;
        set => SetProperty(ref _calibrationBrightness, Math.Clamp(value, 0.01, 0.25));
    }
    public double GlobalZoomPercent
    {
        get => _globalZoomPercent;
        // A NaN or infinite zoom first becomes 100, then the clamp applies; 10 is stored as 15.
        set => SetProperty(ref _globalZoomPercent, Math.Clamp(double.IsFinite(value) ? value : 100, 15.0, 100.0));
    }
    public int NetworkSimulationLaserCount
    {
        get => _networkSimulationLaserCount;
        set => SetProperty(ref _networkSimulationLaserCount, Math.Clamp(value, 1, 50));
    }
    public int NetworkSimulationDurationSeconds
    {
        get => _networkSimulationDurationSeconds;
        set => SetProperty(ref _networkSimulationDurationSeconds, Math.Clamp(value, 3, 30));
    }
    public double NetworkSimulationLinkMbps
    {
        get => _networkSimulationLinkMbps;
        // Non-finite input becomes 0 here and in the other simulation setters below, which is also
        // the lower bound.
        set => SetProperty(ref _networkSimulationLinkMbps, Math.Clamp(double.IsFinite(value) ? value : 0, 0, 100000));
    }
    public double NetworkSimulationLatencyMs
    {
        get => _networkSimulationLatencyMs;
        set => SetProperty(ref _networkSimulationLatencyMs, Math.Clamp(double.IsFinite(value) ? value : 0, 0, 500));
    }
    public double NetworkSimulationJitterMs
    {
        get => _networkSimulationJitterMs;
        set => SetProperty(ref _networkSimulationJitterMs, Math.Clamp(double.IsFinite(value) ? value : 0, 0, 250));
    }
    public double NetworkSimulationPacketLossPercent
    {
        get => _networkSimulationPacketLossPercent;
        set => SetProperty(ref _networkSimulationPacketLossPercent, Math.Clamp(double.IsFinite(value) ? value : 0, 0, 50));
    }
    public bool LanSynchronizationEnabled
    {
        get => _lanSynchronizationEnabled;
        set
        {
            // The alias notice fires only when SetProperty reports a change, so bindings to both
            // names refresh together.
            if (SetProperty(ref _lanSynchronizationEnabled, value))
            {
                // Historischer UI-Alias für bestehende Einstellungen/Bindings.
                OnPropertyChanged(nameof(SynqRayNetworkEnabled));
            }
        }
    }

    /// <summary>
    /// Historischer Alias der Einstellungsoberfläche. Der echte persistente Wert ist LanSynchronizationEnabled.
    /// </summary>
    [JsonIgnore]
    public bool SynqRayNetworkEnabled
    {
        // Both accessors forward to LanSynchronizationEnabled, so the alias keeps no state of its
        // own and the JsonIgnore attribute keeps it out of the stored data.
        get => LanSynchronizationEnabled;
        set => LanSynchronizationEnabled = value;
    }
    public int LanSynchronizationSamples
    {
        get => _lanSynchronizationSamples;
        set => SetProperty(ref _lanSynchronizationSamples, Math.Clamp(value, 5, 30));
    }
    public double LanSynchronizationSafetyMarginMs
    {
        get => _lanSynchronizationSafetyMarginMs;
        // Non-finite input falls back to 20, the field default, rather than to the lower bound as
        // the simulation setters do.
        set => SetProperty(ref _lanSynchronizationSafetyMarginMs, Math.Clamp(double.IsFinite(value) ? value : 20, 0, 100));
    }
    public double LanSynchronizationMaximumCompensationMs
    {
        get => _lanSynchronizationMaximumCompensationMs;
        // Non-finite input falls back to 500, the field default; finite values are limited to
        // 0..1000.
        set => SetProperty(ref _lanSynchronizationMaximumCompensationMs, Math.Clamp(double.IsFinite(value) ? value : 500, 0, 1000));
    }
    public int SynqRayBaseLeadMilliseconds
    {
        get => _synqRayBaseLeadMilliseconds;
        set => SetProperty(ref _synqRayBaseLeadMilliseconds, Math.Clamp(value, 20, 500));
    }
    public int SynqRaySafetyMarginMilliseconds
    {
        get => _synqRaySafetyMarginMilliseconds;
        set => SetProperty(ref _synqRaySafetyMarginMilliseconds, Math.Clamp(value, 0, 150));
    }
    public int SynqRayVisionCameraIndex
    {
        get => _synqRayVisionCameraIndex;
        // Camera indices are limited to 0..11.
        set => SetProperty(ref _synqRayVisionCameraIndex, Math.Clamp(value, 0, 11));
    }
    public int SynqRayVisionCameraWidth
    {
        get => _synqRayVisionCameraWidth;
        set => SetProperty(ref _synqRayVisionCameraWidth, Math.Clamp(value, 320, 3840));
    }
    public int SynqRayVisionCameraHeight
    {
        get => _synqRayVisionCameraHeight;
        set => SetProperty(ref _synqRayVisionCameraHeight, Math.Clamp(value, 240, 2160));
    }
    public int SynqRayVisionRequestedFramesPerSecond
    {
        get => _synqRayVisionRequestedFramesPerSecond;
        set => SetProperty(ref _synqRayVisionRequestedFramesPerSecond, Math.Clamp(value, 15, 60));
    }
    public int SynqRayVisionReferenceLaserId
    {
        get => _synqRayVisionReferenceLaserId;
        // The 1..50 range matches the default slot count of EnsureLaserSlots and its 1-based ids.
        set => SetProperty(ref _synqRayVisionReferenceLaserId, Math.Clamp(value, 1, 50));
    }
    public int SynqRayVisionRepeats
    {
        get => _synqRayVisionRepeats;
        set => SetProperty(ref _synqRayVisionRepeats, Math.Clamp(value, 3, 9));
    }
    public int SynqRayVisionPulseMilliseconds
    {
        get => _synqRayVisionPulseMilliseconds;
        set => SetProperty(ref _synqRayVisionPulseMilliseconds, Math.Clamp(value, 100, 500));
    }
    public int SynqRayVisionSettleMilliseconds
    {
        get => _synqRayVisionSettleMilliseconds;
        set => SetProperty(ref _synqRayVisionSettleMilliseconds, Math.Clamp(value, 250, 1200));
    }
    public string LastSynqRayVisionReport
    {
        get => _lastSynqRayVisionReport;
        set => SetProperty(ref _lastSynqRayVisionReport, value ?? string.Empty);
    }

    /// <summary>
    /// 0 = ältere Release-Versionen wiesen dem positiven Roundtrip-Manual-Offset
    /// fälschlich ein negatives Vorziehen zu. Version 1 kennzeichnet, dass die
    /// gespeicherten Offsets einmalig auf die korrekte Semantik umgedreht wurden.
    /// </summary>
    public int SynqRaySettingsVersion
    {
        get => _synqRaySettingsVersion;
        // Only 0 and 1 can be stored: a negative value becomes 0 and so triggers the offset flip
        // in EnsureLaserSlots, while any larger value becomes 1 and skips it.
        set => SetProperty(ref _synqRaySettingsVersion, Math.Clamp(value, 0, 1));
    }
    /// <summary>
    /// Pads or trims Lasers to count, renumbers every entry by position, names unnamed entries and,
    /// when the version is below 1, negates every manual offset and records version 1. A count of 0
    /// empties the list.
    /// </summary>
    public void EnsureLaserSlots(int count = 50)
    {
        // New slots receive the next id and a generated name; starting from 3 entries with the
        // default count, slots 4 through 50 are appended.
        while (Lasers.Count < count) { int id = Lasers.Count + 1; Lasers.Add(new LaserOutputConfig { LaserId = id, DisplayName = $"Laser {id}" }); }
        while (Lasers.Count > count) Lasers.RemoveAt(Lasers.Count - 1);

        // Ids are reassigned from list order, not from their stored values: a loaded list with ids
        // 5 and 2 becomes 1 and 2 in the same order. Each changed LaserId also raises a
        // SelectionLabel notice.
        for (var i = 0; i < Lasers.Count; i++)
        {
            var expectedId = i + 1;
            Lasers[i].LaserId = expectedId;
            // Only null, empty or whitespace names are replaced; any other name is kept.
            if (string.IsNullOrWhiteSpace(Lasers[i].DisplayName))
                Lasers[i].DisplayName = $"Laser {expectedId}";
        }

        // Ein positiver Offset bedeutet eine später gemessene Ankunft und braucht
        // daher eine positive feste Verzögerung. Bestehende Werte wurden unter der
        // früheren fehlerhaften Semantik gespeichert und werden genau einmal umgedreht.
        if (SynqRaySettingsVersion < 1)
        {
            // Negation is never clamped because the offset range is symmetric at ±250, and freshly
            // added slots hold 0, so they are unaffected. Setting the version after the loop makes
            // later calls skip this block.
            foreach (var laser in Lasers)
                laser.LanSyncManualOffsetMs = -laser.LanSyncManualOffsetMs;
            SynqRaySettingsVersion = 1;
        }
    }
}

/// <summary>
/// Configuration of one laser output: device identity and address, color gains, placement and aim,
/// keystone correction, and the latest LAN synchronization measurement.
/// </summary>
public sealed class LaserOutputConfig : ObservableObject
{
    private bool _active;
    private int _laserId;
    private bool _mirrorX;
    private bool _mirrorY;
    private int _cloneSourceId;
    private bool _cloneMirrorX;
    private bool _cloneMirrorY;
    private string _displayName = string.Empty;
    /// <summary>
    /// The default device kind is the string "ShowNET"; the setter turns null into an empty string,
    /// not back into this default.
    /// </summary>
    private string _deviceKind = "ShowNET";
    private string _deviceName = string.Empty;
    private string _address = string.Empty;
    private double _powerWatts = 3;
    private int _activeHardwareColorProfile = 1;
    /// <summary>
    /// Three parallel sets of brightness and RGB gains exist (unsuffixed, 2 and 3), and
    /// ActiveHardwareColorProfile is clamped to 1..3 to match their count.
    /// </summary>
    private double _brightness2 = 1, _redGain2 = 1, _greenGain2 = 1, _blueGain2 = 1;
    private double _brightness3 = 1, _redGain3 = 1, _greenGain3 = 1, _blueGain3 = 1;
    /// <summary>
    /// These room coordinates are also the fallback the setters use for non-finite input.
    /// </summary>
    private double _roomX = 640d, _roomY = 380d;
    private double _aimOffsetX;
    private double _aimOffsetY;
    private double _roomZ;
    private int _scannerPps = 25000;
    private bool _hasMechanicalAim;
    private double _mechanicalYaw;
    private double _mechanicalPitch;
    private bool _scanAngleLimit8Degrees = true;
    private bool _singlePointProtection = true;
    private double _brightness = 1d, _redGain = 1d, _greenGain = 1d, _blueGain = 1d;
    private double _keystoneOffsetX;
    private double _keystoneOffsetY;
    private double _keystoneScaleX = 1;
    private double _keystoneScaleY = 1;
    private double _topLeftX;
    private double _topLeftY;
    private double _topRightX;
    private double _topRightY;
    private double _bottomLeftX;
    private double _bottomLeftY;
    private double _bottomRightX;
    private double _bottomRightY;
    private bool _lanSyncMeasurementValid;
    private double _lanSyncRoundTripMs;
    private double _lanSyncJitterMs;
    private double _lanSyncPacketLossPercent;
    private double _lanSyncManualOffsetMs;
    private DateTime _lanSyncMeasuredAtUtc;

    public bool Active
    {
        get => _active;
        // SelectionLabel depends on Active, so a change here raises its notice as well.
        set { if (SetProperty(ref _active, value)) OnPropertyChanged(nameof(SelectionLabel)); }
    }

    public int LaserId
    {
        get => _laserId;
        set { if (SetProperty(ref _laserId, value)) OnPropertyChanged(nameof(SelectionLabel)); }
    }

    public string DisplayName
    {
        get => _displayName;
        set { if (SetProperty(ref _displayName, value ?? string.Empty)) OnPropertyChanged(nameof(SelectionLabel)); }
    }

    public string DeviceKind
    {
        get => _deviceKind;
        set => SetProperty(ref _deviceKind, value ?? string.Empty);
    }

    public string DeviceName
    {
        get => _deviceName;
        set => SetProperty(ref _deviceName, value ?? string.Empty);
    }

    public string Address
    {
        get => _address;
        // LastIpSegment and SelectionLabel are both derived from Address, so both are notified
        // when it changes.
        set { if (SetProperty(ref _address, value ?? string.Empty)) { OnPropertyChanged(nameof(LastIpSegment)); OnPropertyChanged(nameof(SelectionLabel)); } }
    }

    public double PowerWatts
    {
        get => _powerWatts;
        set => SetProperty(ref _powerWatts, Math.Clamp(value, 0, 100));
    }

    public bool MirrorX
    {
        get => _mirrorX;
        set => SetProperty(ref _mirrorX, value);
    }

    public bool MirrorY
    {
        get => _mirrorY;
        set => SetProperty(ref _mirrorY, value);
    }

    public int CloneSourceId
    {
        get => _cloneSourceId;
        // Values range 0..50; ids assigned by EnsureLaserSlots start at 1, so 0 names no laser.
        set => SetProperty(ref _cloneSourceId, Math.Clamp(value, 0, 50));
    }

    public bool CloneMirrorX
    {
        get => _cloneMirrorX;
        set => SetProperty(ref _cloneMirrorX, value);
    }

    public bool CloneMirrorY
    {
        get => _cloneMirrorY;
        set => SetProperty(ref _cloneMirrorY, value);
    }

    public int ScannerPps
    {
        get => _scannerPps;
        // Scan rates are limited to 8000..80000 points per second; 100000 is stored as 80000.
        set => SetProperty(ref _scannerPps, Math.Clamp(value, 8000, 80000));
    }

    public bool ScanAngleLimit8Degrees
    {
        get => _scanAngleLimit8Degrees;
        set => SetProperty(ref _scanAngleLimit8Degrees, value);
    }

    public bool SinglePointProtection
    {
        get => _singlePointProtection;
        set => SetProperty(ref _singlePointProtection, value);
    }

    public double Brightness { get => _brightness; set => SetProperty(ref _brightness, Clamp01(value)); }
    public double RedGain { get => _redGain; set => SetProperty(ref _redGain, Clamp01(value)); }
    public double GreenGain { get => _greenGain; set => SetProperty(ref _greenGain, Clamp01(value)); }
    public double BlueGain { get => _blueGain; set => SetProperty(ref _blueGain, Clamp01(value)); }

    public int ActiveHardwareColorProfile { get => _activeHardwareColorProfile; set => SetProperty(ref _activeHardwareColorProfile, Math.Clamp(value, 1, 3)); }
    public double Brightness2 { get => _brightness2; set => SetProperty(ref _brightness2, Clamp01(value)); }
    public double RedGain2 { get => _redGain2; set => SetProperty(ref _redGain2, Clamp01(value)); }
    public double GreenGain2 { get => _greenGain2; set => SetProperty(ref _greenGain2, Clamp01(value)); }
    public double BlueGain2 { get => _blueGain2; set => SetProperty(ref _blueGain2, Clamp01(value)); }
    public double Brightness3 { get => _brightness3; set => SetProperty(ref _brightness3, Clamp01(value)); }
    public double RedGain3 { get => _redGain3; set => SetProperty(ref _redGain3, Clamp01(value)); }
    public double GreenGain3 { get => _greenGain3; set => SetProperty(ref _greenGain3, Clamp01(value)); }
    public double BlueGain3 { get => _blueGain3; set => SetProperty(ref _blueGain3, Clamp01(value)); }

    /// <summary>
    /// Non-finite input yields 1, full level, rather than 0; finite values are pinned to 0..1, so
    /// 1.4 becomes 1 and -0.2 becomes 0.
    /// </summary>
    private static double Clamp01(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 1;


    public double RoomX
    {
        get => _roomX;
        // A NaN or infinite X returns to 640, the same value the field starts with.
        set => SetProperty(ref _roomX, double.IsFinite(value) ? value : 640d);
    }

    public double RoomY
    {
        get => _roomY;
        set => SetProperty(ref _roomY, double.IsFinite(value) ? value : 380d);
    }

    public double AimOffsetX
    {
        get => _aimOffsetX;
        set => SetProperty(ref _aimOffsetX, double.IsFinite(value) ? value : 0d);
    }

    public double AimOffsetY
    {
        get => _aimOffsetY;
        set => SetProperty(ref _aimOffsetY, double.IsFinite(value) ? value : 0d);
    }

    public double RoomZ
    {
        get => _roomZ;
        set => SetProperty(ref _roomZ, double.IsFinite(value) ? value : 0d);
    }

    public bool HasMechanicalAim
    {
        get => _hasMechanicalAim;
        set => SetProperty(ref _hasMechanicalAim, value);
    }

    public double MechanicalYaw
    {
        get => _mechanicalYaw;
        // Yaw is limited to ±180 and pitch to ±90.
        set => SetProperty(ref _mechanicalYaw, Math.Clamp(value, -180, 180));
    }

    public double MechanicalPitch
    {
        get => _mechanicalPitch;
        set => SetProperty(ref _mechanicalPitch, Math.Clamp(value, -90, 90));
    }

    public double KeystoneOffsetX
    {
        get => _keystoneOffsetX;
        // Both keystone offsets are limited to -1..1.
        set => SetProperty(ref _keystoneOffsetX, Math.Clamp(value, -1, 1));
    }

    public double KeystoneOffsetY
    {
        get => _keystoneOffsetY;
        set => SetProperty(ref _keystoneOffsetY, Math.Clamp(value, -1, 1));
    }

    public double KeystoneScaleX
    {
        get => _keystoneScaleX;
        // The lower bound of 0.15 keeps the scale from collapsing to zero; the same range applies
        // to the Y scale.
        set => SetProperty(ref _keystoneScaleX, Math.Clamp(value, 0.15, 1));
    }

    public double KeystoneScaleY
    {
        get => _keystoneScaleY;
        set => SetProperty(ref _keystoneScaleY, Math.Clamp(value, 0.15, 1));
    }


    /// <summary>
    /// Each of the eight corner coordinates below is clamped independently to -1..1.
    /// </summary>
    public double KeystoneTopLeftX
    {
        get => _topLeftX;
        set => SetProperty(ref _topLeftX, Math.Clamp(value, -1, 1));
    }

    public double KeystoneTopLeftY
    {
        get => _topLeftY;
        set => SetProperty(ref _topLeftY, Math.Clamp(value, -1, 1));
    }

    public double KeystoneTopRightX
    {
        get => _topRightX;
        set => SetProperty(ref _topRightX, Math.Clamp(value, -1, 1));
    }

    public double KeystoneTopRightY
    {
        get => _topRightY;
        set => SetProperty(ref _topRightY, Math.Clamp(value, -1, 1));
    }

    public double KeystoneBottomLeftX
    {
        get => _bottomLeftX;
        set => SetProperty(ref _bottomLeftX, Math.Clamp(value, -1, 1));
    }

    public double KeystoneBottomLeftY
    {
        get => _bottomLeftY;
        set => SetProperty(ref _bottomLeftY, Math.Clamp(value, -1, 1));
    }

    public double KeystoneBottomRightX
    {
        get => _bottomRightX;
        set => SetProperty(ref _bottomRightX, Math.Clamp(value, -1, 1));
    }

    public double KeystoneBottomRightY
    {
        get => _bottomRightY;
        set => SetProperty(ref _bottomRightY, Math.Clamp(value, -1, 1));
    }

    public bool LanSyncMeasurementValid
    {
        get => _lanSyncMeasurementValid;
        // Validity gates both derived values, so both are notified when it changes.
        set { if (SetProperty(ref _lanSyncMeasurementValid, value)) { OnPropertyChanged(nameof(LanSyncSummary)); OnPropertyChanged(nameof(LanSyncOneWayMilliseconds)); } }
    }

    public double LanSyncRoundTripMs
    {
        get => _lanSyncRoundTripMs;
        // Round-trip time is limited to 0..5000 ms, with non-finite input becoming 0; it feeds
        // both the summary and the one-way estimate.
        set { if (SetProperty(ref _lanSyncRoundTripMs, Math.Clamp(double.IsFinite(value) ? value : 0, 0, 5000))) { OnPropertyChanged(nameof(LanSyncSummary)); OnPropertyChanged(nameof(LanSyncOneWayMilliseconds)); } }
    }

    public double LanSyncJitterMs
    {
        get => _lanSyncJitterMs;
        set { if (SetProperty(ref _lanSyncJitterMs, Math.Clamp(double.IsFinite(value) ? value : 0, 0, 5000))) OnPropertyChanged(nameof(LanSyncSummary)); }
    }

    public double LanSyncPacketLossPercent
    {
        get => _lanSyncPacketLossPercent;
        set { if (SetProperty(ref _lanSyncPacketLossPercent, Math.Clamp(double.IsFinite(value) ? value : 0, 0, 100))) OnPropertyChanged(nameof(LanSyncSummary)); }
    }

    public double LanSyncManualOffsetMs
    {
        get => _lanSyncManualOffsetMs;
        set
        {
            // The offset is limited to ±250 ms; the integer alias is notified too, so its rounded
            // view stays current.
            if (SetProperty(ref _lanSyncManualOffsetMs, Math.Clamp(double.IsFinite(value) ? value : 0, -250, 250)))
            {
                OnPropertyChanged(nameof(LanSyncSummary));
                OnPropertyChanged(nameof(SynqRayManualOffsetMilliseconds));
            }
        }
    }

    /// <summary>
    /// Semantisch präzisere Alias-Eigenschaft für aktuelle Einstellungsansichten.
    /// Positive Werte Späterstart, negative Werte Vorziehen. Bewusst nicht serialisiert,
    /// da LanSyncManualOffsetMs die bestehende Konfigurationsdatei-Schema bleibt.
    /// </summary>
    [JsonIgnore]
    public int SynqRayManualOffsetMilliseconds
    {
        // Math.Round uses round-half-to-even by default: 2.5 reads as 2 and 3.5 as 4. The setter's
        // clamp matches the one in LanSyncManualOffsetMs.
        get => (int)Math.Round(LanSyncManualOffsetMs);
        set => LanSyncManualOffsetMs = Math.Clamp(value, -250, 250);
    }

    public DateTime LanSyncMeasuredAtUtc
    {
        get => _lanSyncMeasuredAtUtc;
        // The timestamp only affects the summary text, so only that is notified.
        set { if (SetProperty(ref _lanSyncMeasuredAtUtc, value)) OnPropertyChanged(nameof(LanSyncSummary)); }
    }

    [JsonIgnore]
    public double LanSyncOneWayMilliseconds => LanSyncMeasurementValid ? Math.Max(0, LanSyncRoundTripMs / 2.0) : 0;

    [JsonIgnore]
    public string LanSyncSummary => LanSyncMeasurementValid
        ? $"RTT {LanSyncRoundTripMs:N1} ms · Hinweg ~{LanSyncOneWayMilliseconds:N1} ms · " +
          $"Jitter {LanSyncJitterMs:N1} ms · Verlust {LanSyncPacketLossPercent:N1} %" +
          (LanSyncMeasuredAtUtc == default ? string.Empty : $" · {LanSyncMeasuredAtUtc.ToLocalTime():dd.MM. HH:mm}")
        : "noch nicht gemessen";

    [JsonIgnore]
    public string LastIpSegment => DacAddressUtility.GetDisplaySuffix(Address);

    [JsonIgnore]
    public string SelectionLabel
    {
        get
        {
            // Built in stages: "Laser 3", then " – Stage" if DisplayName is "Stage" (a name equal
            // to "laser 3" in any case is left out), then an address part, then " (inaktiv)" if
            // Active is false.
            var label = $"Laser {LaserId}";
            var name = DisplayName.Trim();
            if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, $"Laser {LaserId}", StringComparison.OrdinalIgnoreCase))
                label += " – " + name;
            if (!string.IsNullOrWhiteSpace(Address.Trim()))
            {
                var suffix = LastIpSegment;
                // A suffix beginning with a dot is shown without it after "IP-Ende"; any other
                // suffix is appended unchanged.
                label += suffix.StartsWith(".", StringComparison.Ordinal) ? " – IP-Ende " + suffix[1..] : " – " + suffix;
            }
            else
            {
                label += " – keine DAC-Adresse";
            }
            if (!Active) label += " (inaktiv)";
            return label;
        }
    }
}

/// <summary>
/// Holds the safety mode, its dim strength and the list of safety zones.
/// </summary>
public sealed class SafetyConfiguration : ObservableObject
{
    private string _mode = "Dim";
    private double _dimStrength = 0.2;

    /// <summary>
    /// Three zones are created by default, indexed 1 to 3, with only the first marked visible.
    /// </summary>
    public ObservableCollection<SafetyZoneConfig> Zones { get; set; } = new()
    {
        new SafetyZoneConfig { Index = 1, Visible = true },
        new SafetyZoneConfig { Index = 2 },
        new SafetyZoneConfig { Index = 3 }
    };

    /// <summary>
    /// A null mode is replaced by "Dim", the same value as the default.
    /// </summary>
    public string Mode { get => _mode; set => SetProperty(ref _mode, value ?? "Dim"); }
    /// <summary>
    /// Dim strength is limited to 0..1.
    /// </summary>
    public double DimStrength { get => _dimStrength; set => SetProperty(ref _dimStrength, Math.Clamp(value, 0, 1)); }
}
