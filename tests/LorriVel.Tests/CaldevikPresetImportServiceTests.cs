/*
 * Imports a preset JSON file into fresh MiniPlayerSettings and checks the mapped values, then
 * checks that a missing file gives false and a German error message.
 */
using LorriVel.Models;
using LorriVel.Services;

namespace LorriVel.Tests;

public sealed class CaldevikPresetImportServiceTests
{
    [Fact]
    public void TryImport_CopiesThePresetOntoTheSettings_AndReportsAMissingFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "LastStand.json");
        // Names differ in case and 120 is given as a string, so the import must accept both.
        File.WriteAllText(path, """
            { "synqRayNetworkEnabled": true, "SynqRayBaseLeadMilliseconds": "120", "SafetyMode": "Blank",
              "SafetyZones": [ { "X": 10, "Width": 300, "YawY": 4, "Visible": true } ],
              "Lasers": [ { "Id": 3, "Active": true, "OutputDeviceAddress": "etherdream:127.0.0.1", "OutputDeviceKind": "Ether Dream",
                            "ScannerPps": 30000, "KeystoneScaleX": 0, "HardwareBrightness1": 0.5, "SynqRayManualOffsetMilliseconds": 7 } ] }
            """);
        var settings = new MiniPlayerSettings();
        var importer = new CaldevikPresetImportService();

        Assert.True(importer.TryImport(path, settings, out _));

        Assert.True(settings.SynqRayNetworkEnabled);
        Assert.Equal(120, settings.SynqRayBaseLeadMilliseconds);
        var zone = settings.Safety.Zones[0];
        // OffsetZ is expected as -6 although the file sets none, and the zone mode comes from
        // SafetyMode.
        Assert.Equal((10d, 300d, 4d, -6d, "Blank"), (zone.X, zone.Width, zone.Yaw, zone.OffsetZ, zone.Mode));
        Assert.Equal(50, settings.Lasers.Count);
        // Laser Id 3 lands at index 2 of 50 outputs; a KeystoneScaleX of 0 is expected back as 1,
        // and HardwareBrightness1 as Brightness.
        var laser = settings.Lasers[2];
        Assert.True(laser.Active);
        Assert.Equal(("etherdream:127.0.0.1", "Ether Dream", "Laser 3"), (laser.Address, laser.DeviceKind, laser.DisplayName));
        Assert.Equal((30000, 1d, 0.5, 7), (laser.ScannerPps, laser.KeystoneScaleX, laser.Brightness, laser.SynqRayManualOffsetMilliseconds));
        Assert.False(settings.Lasers[1].Active);

        Assert.False(importer.TryImport(path + ".fehlt", settings, out var error));
        Assert.Equal("Die Preset-Datei wurde nicht gefunden.", error);
    }
}
