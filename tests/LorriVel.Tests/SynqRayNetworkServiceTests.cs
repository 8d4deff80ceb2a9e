/*
 * Checks how SynqRayNetworkService.Shared sets frame release times from measured round trips and
 * manual offsets. It also checks that a probe pings only lasers with network addresses. Both tests
 * use the same shared instance.
 */
using CALDEVIK.LumaxBridge.Protocol;
using LorriVel.Hardware;
using LorriVel.Models;
using LorriVel.Services.SynqRay;

namespace LorriVel.Tests;

public sealed class SynqRayNetworkServiceTests
{
    [Fact]
    public void ApplySchedule_AlignsPathsAtRecommendedLead_AndLeavesFramesWhenOff()
    {
        var settings = new MiniPlayerSettings { SynqRayNetworkEnabled = true };
        settings.Lasers.Add(new LaserOutputConfig { LaserId = 1, Active = true, Address = "usb:1", LanSyncMeasurementValid = true, LanSyncRoundTripMs = 10 });
        settings.Lasers.Add(new LaserOutputConfig { LaserId = 2, Active = true, Address = "usb:2", LanSyncMeasurementValid = true, LanSyncRoundTripMs = 40 });
        HardwareLaserFrame[] frames = [Frame(1), Frame(2)];
        var service = SynqRayNetworkService.Shared;

        long before = Environment.TickCount64;
        // The target is the current tick count plus the recommended lead. Each frame is released
        // half its laser's round trip before that target.
        var scheduled = service.ApplySchedule(frames, settings, out long target);
        long after = Environment.TickCount64;
        int lead = service.GetRecommendedLeadMilliseconds(settings.Lasers, new SynqRayRuntimeOptions(
            true, settings.SynqRayBaseLeadMilliseconds, settings.SynqRaySafetyMarginMilliseconds));
        Assert.InRange(target, before + lead, after + lead);
        // Half of laser 1's 10 ms is 5 ms before the target, and half of laser 2's 40 ms is 20 ms.
        Assert.Equal(5, target - scheduled[0].ReleaseAtMonotonicMilliseconds);
        Assert.Equal(20, target - scheduled[1].ReleaseAtMonotonicMilliseconds);

        settings.Lasers[0].SynqRayManualOffsetMilliseconds = 3;
        scheduled = service.ApplySchedule(frames, settings, out target);
        // The manual offset comes off the half round trip: 5 − 3 = 2 ms before the target.
        Assert.Equal(2, target - scheduled[0].ReleaseAtMonotonicMilliseconds);

        // An offset larger than the path releases the output after the target by the difference.
        settings.Lasers[1].SynqRayManualOffsetMilliseconds = 35;
        scheduled = service.ApplySchedule(frames, settings, out target);
        // 20 − 35 = −15, so the release falls 15 ms after the target.
        Assert.Equal(15, scheduled[1].ReleaseAtMonotonicMilliseconds - target);

        settings.SynqRayNetworkEnabled = false;
        // When disabled, the same array comes back unchanged and the target is 0.
        Assert.Same(frames, service.ApplySchedule(frames, settings, out target));
        Assert.Equal(0, target);
    }

    [Fact]
    public async Task ProbeNowAsync_PingsNetworkHostsOnly()
    {
        LaserOutputConfig[] lasers =
        [
            new() { LaserId = 1, Active = true, Address = "127.0.0.1" },
            new() { LaserId = 2, Active = true, Address = "usb:0" },
            new() { LaserId = 3, Active = true, Address = "kein-host" }
        ];
        var service = SynqRayNetworkService.Shared;
        service.GetSnapshots(lasers);

        // A second call while the first probe runs shares it.
        await Task.WhenAll(service.ProbeNowAsync(CancellationToken.None), service.ProbeNowAsync(CancellationToken.None));

        var snapshots = service.GetSnapshots(lasers);
        // Loopback answers the ping, so the laser is Stable with a ping time above zero.
        Assert.Equal(SynqRayDeviceState.Stable, snapshots[0].State);
        Assert.True(snapshots[0].HasNetworkPing && snapshots[0].NetworkPingMilliseconds > 0);
        // "usb:0" is not a network host, so it gets no ping.
        Assert.False(snapshots[1].HasNetworkPing);
        // A host name that is not an IP leaves the laser in Fault, with no ping.
        Assert.Equal(SynqRayDeviceState.Fault, snapshots[2].State);
        Assert.False(snapshots[2].HasNetworkPing);
    }

    /// <summary>
    /// A USB frame for the given laser with no points, so only its schedule matters.
    /// </summary>
    private static HardwareLaserFrame Frame(int laserId) => new(laserId, $"usb:{laserId}", "USB", 30000, []);
}
