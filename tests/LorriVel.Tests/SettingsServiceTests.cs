/*
 * Saves settings to the real SettingsPath and loads them back. It checks that values survive while
 * the laser slots and safety zones are reshaped, then puts the file's earlier content back.
 */
using LorriVel.Models;
using LorriVel.Services;

namespace LorriVel.Tests;

public sealed class SettingsServiceTests
{
    [Fact]
    public void SaveAndLoad_KeepTheValues_AndShapeSlotsAndZones()
    {
        var service = new SettingsService();
        // Kept so the finally block can restore the existing file, or delete the file if none
        // existed.
        var previous = File.Exists(service.SettingsPath) ? File.ReadAllText(service.SettingsPath) : null;
        try
        {
            var settings = new MiniPlayerSettings { HardwareFrameRate = 40, LastShowFile = "/shows/a.alss" };
            settings.EnsureLaserSlots(2);
            settings.Lasers[1].Address = "etherdream:127.0.0.1";
            settings.Lasers[1].LanSyncManualOffsetMs = 5;
            settings.Safety.Zones.Add(new SafetyZoneConfig { Index = 4 });
            service.Save(settings);

            var loaded = service.Load();

            Assert.Equal(40, loaded.HardwareFrameRate);
            Assert.Equal("/shows/a.alss", loaded.LastShowFile);
            // Two slots were saved, but loading fills the list up to 50.
            Assert.Equal(50, loaded.Lasers.Count);
            Assert.Equal("etherdream:127.0.0.1", loaded.Lasers[1].Address);
            Assert.Equal(5, loaded.Lasers[1].LanSyncManualOffsetMs);
            // One zone with Index 4 was saved, and loading returns three zones.
            Assert.Equal(3, loaded.Safety.Zones.Count);
        }
        finally
        {
            if (previous is null) File.Delete(service.SettingsPath);
            else File.WriteAllText(service.SettingsPath, previous);
        }
    }
}
