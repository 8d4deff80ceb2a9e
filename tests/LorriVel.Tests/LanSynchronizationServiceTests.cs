/*
 * Measures LAN round trips for active lasers whose addresses appear in the scanned connection
 * list. ApplyMeasurements then writes the results onto each laser's settings.
 */
using LorriVel.Models;
using LorriVel.Services;

namespace LorriVel.Tests;

public sealed class LanSynchronizationServiceTests
{
    [Fact]
    public async Task MeasureAsync_MeasuresConnectedLasers_AndApplyWritesTheRoundTrips()
    {
        var settings = new MiniPlayerSettings { LanSynchronizationSamples = 5 };
        settings.EnsureLaserSlots(50);
        settings.Lasers[0].Active = settings.Lasers[1].Active = settings.Lasers[2].Active = true;
        settings.Lasers[0].Address = "etherdream:127.0.0.1";
        // This address differs from laser 1's only in case and a space, yet both lasers are
        // measured.
        settings.Lasers[1].Address = "EtherDream: 127.0.0.1";
        // This address is absent from the connected list, so the laser gets no measurement and
        // stays invalid.
        settings.Lasers[2].Address = "etherdream:127.0.0.2";

        // The connected addresses as the dialog gets them from the bridges' scan.
        var result = await new LanSynchronizationService().MeasureAsync(settings, ["etherdream:127.0.0.1", "usb:1"]);
        LanSynchronizationService.ApplyMeasurements(result);

        Assert.Equal(2, result.SuccessfulMeasurements);
        // LaserIds 1 and 2 belong to the first two slots; "usb:1" matches no laser and adds no
        // measurement.
        Assert.Equal([1, 2], result.Measurements.Select(measurement => measurement.Laser.LaserId).Order());
        Assert.All(settings.Lasers.Take(2), laser =>
        {
            Assert.True(laser.LanSyncMeasurementValid);
            Assert.InRange(laser.LanSyncRoundTripMs, 0.001, 800);
        });
        Assert.False(settings.Lasers[2].LanSyncMeasurementValid);
    }
}
