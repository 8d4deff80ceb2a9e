/*
 * Reads a JSON preset file and copies its values onto an existing MiniPlayerSettings object.
 * FindDefaultPreset finds a path by probing fixed locations. TryImport deserializes the file into
 * private DTO classes, whose property initializers supply the values for keys the file leaves out.
 * It then writes global timing and camera values, safety zones and per-laser slots onto the
 * target. Failure is reported through a bool result and error text rather than by throwing, and
 * values written to the target before an exception stay written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorriVel.Models;

namespace LorriVel.Services;

public sealed class CaldevikPresetImportService
{
    /// <summary>
    /// Shared across calls. Keys match property names regardless of case, and numeric properties
    /// also accept quoted numbers, so "80" reads as 80 for an int. A non-numeric string still fails
    /// deserialization and is handled by TryImport's catch.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>
    /// Checks four candidate paths in order and returns the first that exists: two under the
    /// machine-wide application data folder, then two under the application's base directory.
    /// Returns null when none exists, so callers must check the result before passing it to
    /// TryImport.
    /// </summary>
    public string? FindDefaultPreset()
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return new[]
        {
            Path.Combine(common, "AutoLaserStudio", "Presets", "LastStand.json"),
            Path.Combine(common, "AutoLaserStudio", "Config", "LastStand.json"),
            Path.Combine(AppContext.BaseDirectory, "Tools", "Presets", "LastStand.json"),
            Path.Combine(AppContext.BaseDirectory, "Presets", "LastStand.json")
        }.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Fills target in place from the preset at filePath. Returns true with error left empty, or
    /// false with a message in error.
    /// </summary>
    public bool TryImport(string filePath, MiniPlayerSettings target, out string error)
    {
        error = string.Empty;
        try
        {
            // A missing file is reported with a fixed message instead of going through the
            // exception path.
            if (!File.Exists(filePath))
            {
                error = "Die Preset-Datei wurde nicht gefunden.";
                return false;
            }

            // Malformed JSON throws here and is caught below; nothing has been written to target
            // yet at this point.
            var preset = JsonSerializer.Deserialize<CaldevikPresetDto>(File.ReadAllText(filePath), Options);
            // Deserialize returns null when the file's content is the JSON literal null.
            if (preset is null)
            {
                error = "Das CALDEVIK-Preset konnte nicht gelesen werden.";
                return false;
            }

            // Runs before the laser loop, which indexes target.Lasers by slot number and skips any
            // slot index at or beyond its Count.
            target.EnsureLaserSlots(50);
            // Global values are copied as read. A key absent from the file takes the DTO default
            // (for example a camera width of 1280 or 5 repeats), so an import overwrites existing
            // target values even for keys the file omits.
            target.PlayOutputDelaySeconds = preset.PlayOutputDelaySeconds;
            target.SynqRayNetworkEnabled = preset.SynqRayNetworkEnabled;
            target.SynqRayBaseLeadMilliseconds = preset.SynqRayBaseLeadMilliseconds;
            target.SynqRaySafetyMarginMilliseconds = preset.SynqRaySafetyMarginMilliseconds;
            target.SynqRayVisionCameraIndex = preset.SynqRayVisionCameraIndex;
            target.SynqRayVisionCameraWidth = preset.SynqRayVisionCameraWidth;
            target.SynqRayVisionCameraHeight = preset.SynqRayVisionCameraHeight;
            target.SynqRayVisionRequestedFramesPerSecond = preset.SynqRayVisionRequestedFramesPerSecond;
            target.SynqRayVisionReferenceLaserId = preset.SynqRayVisionReferenceLaserId;
            target.SynqRayVisionRepeats = preset.SynqRayVisionRepeats;
            target.SynqRayVisionPulseMilliseconds = preset.SynqRayVisionPulseMilliseconds;
            target.SynqRayVisionSettleMilliseconds = preset.SynqRayVisionSettleMilliseconds;
            // A missing or null mode becomes "Dim". The multi-zone code below uses
            // target.Safety.Mode as its fallback, so this assignment must come first.
            target.Safety.Mode = preset.SafetyMode ?? "Dim";
            target.Safety.DimStrength = preset.SafetyDimStrength;
            // A null list and an empty list both take the single-zone branch, because a null Count
            // compares as false.
            if (preset.SafetyZones?.Count > 0)
            {
                // Copies at most the first three entries and ignores the rest. Zones past the
                // list's length keep their current values; a two-entry list leaves the third zone
                // unchanged.
                for (var index = 0; index < Math.Min(3, preset.SafetyZones.Count); index++)
                {
                    var source = preset.SafetyZones[index];
                    var targetZone = target.Safety.Zones[index];
                    // Index is renumbered from list position and is 1-based, whatever the file
                    // says.
                    targetZone.Index = index + 1;
                    targetZone.Visible = source.Visible;
                    targetZone.X = source.X;
                    targetZone.Y = source.Y;
                    targetZone.Width = source.Width;
                    targetZone.Height = source.Height;
                    // The file's YawY maps to Yaw.
                    targetZone.Yaw = source.YawY;
                    targetZone.OffsetZ = source.OffsetZ;
                    targetZone.DimStrength = source.DimStrength;
                    // A zone without its own mode inherits the overall mode set above.
                    targetZone.Mode = source.Mode ?? target.Safety.Mode;
                }
            }
            else
            {
                // The flat fields describe a single zone, which is written to the first slot. The
                // other zones, and this zone's Yaw, OffsetZ and Index, keep their current values.
                var zone = target.Safety.Zones[0];
                // SafetyZoneCount defaults to 1, so a file without that key yields a visible zone;
                // a value of 0 hides it.
                zone.Visible = preset.SafetyZoneCount > 0;
                zone.X = preset.SafetyZoneX;
                zone.Y = preset.SafetyZoneY;
                zone.Width = preset.SafetyZoneWidth;
                zone.Height = preset.SafetyZoneHeight;
                zone.DimStrength = preset.SafetyDimStrength;
                zone.Mode = preset.SafetyMode ?? "Dim";
            }

            // A null laser list imports no lasers and leaves every slot as it was.
            foreach (var parsed in preset.Lasers ?? [])
            {
                // Id is 1-based, so Id 3 goes to slot 2. An Id of 0 or less falls back to the
                // entry's list position, so an unnumbered third entry also lands in slot 2.
                // IndexOf finds this same instance. When two entries land on one slot, the later
                // one wins.
                var slotIndex = parsed.Id > 0 ? parsed.Id - 1 : preset.Lasers?.IndexOf(parsed) ?? 0;
                // Entries whose Id points beyond the target's slot count are skipped without
                // error.
                if (slotIndex < 0 || slotIndex >= target.Lasers.Count)
                {
                    continue;
                }

                var laser = target.Lasers[slotIndex];
                // LaserId is rewritten from the slot so it always matches the position, including
                // when the slot came from list order.
                laser.LaserId = slotIndex + 1;
                laser.Active = parsed.Active;
                // An empty or whitespace device name gives a label such as "Laser 4" for slot 3,
                // while DeviceName itself stores the empty string.
                laser.DisplayName = string.IsNullOrWhiteSpace(parsed.OutputDeviceName) ? $"Laser {slotIndex + 1}" : parsed.OutputDeviceName;
                laser.DeviceKind = parsed.OutputDeviceKind ?? string.Empty;
                laser.DeviceName = parsed.OutputDeviceName ?? string.Empty;
                laser.Address = parsed.OutputDeviceAddress ?? string.Empty;
                laser.ScannerPps = parsed.ScannerPps;
                laser.PowerWatts = parsed.PowerWatts;
                // The property is nullable so a missing key can be told apart from false; the
                // target keeps its current setting when the file omits it.
                if (parsed.ScanAngleLimit8Degrees is { } scanLimit)
                {
                    laser.ScanAngleLimit8Degrees = scanLimit;
                }
                laser.SinglePointProtection = parsed.SinglePointProtection;
                laser.MirrorX = parsed.MirrorX;
                laser.MirrorY = parsed.MirrorY;
                // A positive CloneSourceId wins. Otherwise MirrorSourceId is used, and that value
                // may itself be 0.
                laser.CloneSourceId = parsed.CloneSourceId > 0 ? parsed.CloneSourceId : parsed.MirrorSourceId;
                laser.CloneMirrorX = parsed.CloneMirrorX;
                laser.CloneMirrorY = parsed.CloneMirrorY;
                laser.KeystoneTopLeftX = parsed.KeystoneTopLeftX;
                laser.KeystoneTopLeftY = parsed.KeystoneTopLeftY;
                laser.KeystoneTopRightX = parsed.KeystoneTopRightX;
                laser.KeystoneTopRightY = parsed.KeystoneTopRightY;
                laser.KeystoneBottomLeftX = parsed.KeystoneBottomLeftX;
                laser.KeystoneBottomLeftY = parsed.KeystoneBottomLeftY;
                laser.KeystoneBottomRightX = parsed.KeystoneBottomRightX;
                laser.KeystoneBottomRightY = parsed.KeystoneBottomRightY;
                laser.KeystoneOffsetX = parsed.KeystoneOffsetX;
                laser.KeystoneOffsetY = parsed.KeystoneOffsetY;
                // Scales of zero or below become 1, so 0 or -0.5 becomes 1 while 0.8 stays. An
                // absent key also gives 1 through the DTO default.
                laser.KeystoneScaleX = parsed.KeystoneScaleX <= 0 ? 1 : parsed.KeystoneScaleX;
                laser.KeystoneScaleY = parsed.KeystoneScaleY <= 0 ? 1 : parsed.KeystoneScaleY;
                laser.ActiveHardwareColorProfile = parsed.ActiveHardwareColorProfile;
                // The file's color set 1 maps to the unsuffixed Brightness and gain properties;
                // sets 2 and 3 map to the numbered ones.
                laser.Brightness = parsed.HardwareBrightness1;
                laser.RedGain = parsed.HardwareRedGain1;
                laser.GreenGain = parsed.HardwareGreenGain1;
                laser.BlueGain = parsed.HardwareBlueGain1;
                laser.Brightness2 = parsed.HardwareBrightness2;
                laser.RedGain2 = parsed.HardwareRedGain2;
                laser.GreenGain2 = parsed.HardwareGreenGain2;
                laser.BlueGain2 = parsed.HardwareBlueGain2;
                laser.Brightness3 = parsed.HardwareBrightness3;
                laser.RedGain3 = parsed.HardwareRedGain3;
                laser.GreenGain3 = parsed.HardwareGreenGain3;
                laser.BlueGain3 = parsed.HardwareBlueGain3;
                // The file's X and Y become the room position, and OffsetX and OffsetY become the
                // aim offset. Missing X and Y default to 640 and 380.
                laser.RoomX = parsed.X;
                laser.RoomY = parsed.Y;
                laser.AimOffsetX = parsed.OffsetX;
                laser.AimOffsetY = parsed.OffsetY;
                laser.RoomZ = parsed.RoomZ;
                laser.HasMechanicalAim = parsed.HasMechanicalAim;
                laser.MechanicalYaw = parsed.MechanicalYaw;
                laser.MechanicalPitch = parsed.MechanicalPitch;
                laser.SynqRayManualOffsetMilliseconds = parsed.SynqRayManualOffsetMilliseconds;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including IO, JSON and indexing errors, turns into a false result
            // carrying the exception message. Fields assigned before the throw remain on target.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Mirrors the preset's top-level JSON. The initializers act as defaults for absent keys
    /// because the deserializer creates the object first and then sets only the keys present in the
    /// file.
    /// </summary>
    private sealed class CaldevikPresetDto
    {
        public double PlayOutputDelaySeconds { get; set; }
        public bool SynqRayNetworkEnabled { get; set; }
        public int SynqRayBaseLeadMilliseconds { get; set; } = 80;
        public int SynqRaySafetyMarginMilliseconds { get; set; } = 15;
        public int SynqRayVisionCameraIndex { get; set; }
        public int SynqRayVisionCameraWidth { get; set; } = 1280;
        public int SynqRayVisionCameraHeight { get; set; } = 720;
        public int SynqRayVisionRequestedFramesPerSecond { get; set; } = 60;
        public int SynqRayVisionReferenceLaserId { get; set; } = 1;
        public int SynqRayVisionRepeats { get; set; } = 5;
        public int SynqRayVisionPulseMilliseconds { get; set; } = 220;
        public int SynqRayVisionSettleMilliseconds { get; set; } = 500;
        public string? SafetyMode { get; set; }
        public double SafetyDimStrength { get; set; } = 0.2;
        public double SafetyZoneX { get; set; } = 250;
        public double SafetyZoneY { get; set; } = 450;
        public double SafetyZoneWidth { get; set; } = 700;
        public double SafetyZoneHeight { get; set; } = 250;
        public int SafetyZoneCount { get; set; } = 1;
        /// <summary>
        /// When non-empty, this list takes precedence over the flat SafetyZone fields above.
        /// </summary>
        public List<SafetyZoneDto>? SafetyZones { get; set; }
        public List<LaserDto>? Lasers { get; set; }
    }

    /// <summary>
    /// One entry of the preset's zone list. Absent Width, Height, OffsetZ and DimStrength fall back
    /// to the initializers, while Visible defaults to false.
    /// </summary>
    private sealed class SafetyZoneDto
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; } = 700;
        public double Height { get; set; } = 250;
        public double YawY { get; set; }
        public double OffsetZ { get; set; } = -6;
        public double DimStrength { get; set; } = 0.2;
        public bool Visible { get; set; }
        public string? Mode { get; set; }
    }

    /// <summary>
    /// One laser entry. An Id of 0 means no explicit slot. ScanAngleLimit8Degrees is nullable so
    /// TryImport can tell an absent key from false.
    /// </summary>
    private sealed class LaserDto
    {
        public int ScannerPps { get; set; } = 25000;
        public double PowerWatts { get; set; } = 3.0;
        public bool? ScanAngleLimit8Degrees { get; set; }
        public bool SinglePointProtection { get; set; }
        public int Id { get; set; }
        public bool Active { get; set; }
        public int MirrorSourceId { get; set; }
        public int CloneSourceId { get; set; }
        public bool MirrorX { get; set; }
        public bool MirrorY { get; set; }
        public bool CloneMirrorX { get; set; }
        public bool CloneMirrorY { get; set; }
        public double KeystoneTopLeftX { get; set; }
        public double KeystoneTopLeftY { get; set; }
        public double KeystoneTopRightX { get; set; }
        public double KeystoneTopRightY { get; set; }
        public double KeystoneBottomLeftX { get; set; }
        public double KeystoneBottomLeftY { get; set; }
        public double KeystoneBottomRightX { get; set; }
        public double KeystoneBottomRightY { get; set; }
        public double KeystoneOffsetX { get; set; }
        public double KeystoneOffsetY { get; set; }
        public double KeystoneScaleX { get; set; } = 1.0;
        public double KeystoneScaleY { get; set; } = 1.0;
        public string? OutputDeviceAddress { get; set; }
        public string? OutputDeviceName { get; set; }
        public string? OutputDeviceKind { get; set; }
        public int ActiveHardwareColorProfile { get; set; } = 1;
        public double HardwareBrightness1 { get; set; } = 1.0;
        public double HardwareRedGain1 { get; set; } = 1.0;
        public double HardwareGreenGain1 { get; set; } = 1.0;
        public double HardwareBlueGain1 { get; set; } = 1.0;
        public double HardwareBrightness2 { get; set; } = 1.0;
        public double HardwareRedGain2 { get; set; } = 1.0;
        public double HardwareGreenGain2 { get; set; } = 1.0;
        public double HardwareBlueGain2 { get; set; } = 1.0;
        public double HardwareBrightness3 { get; set; } = 1.0;
        public double HardwareRedGain3 { get; set; } = 1.0;
        public double HardwareGreenGain3 { get; set; } = 1.0;
        public double HardwareBlueGain3 { get; set; } = 1.0;
        public double X { get; set; } = 640;
        public double Y { get; set; } = 380;
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double RoomZ { get; set; }
        public bool HasMechanicalAim { get; set; }
        public double MechanicalYaw { get; set; }
        public double MechanicalPitch { get; set; }
        public int SynqRayManualOffsetMilliseconds { get; set; }
    }
}
