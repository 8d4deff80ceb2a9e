/*
 * Starts NetworkMonitorService on two active lasers and waits up to five seconds for its first
 * StatusUpdated report.
 */
using LorriVel.Models;
using LorriVel.Services;

namespace LorriVel.Tests;

public sealed class NetworkMonitorServiceTests
{
    [Fact]
    public async Task Start_ReportsLoopbackReachable_AndAHostNameAsInvalidAddress()
    {
        var settings = new MiniPlayerSettings();
        settings.EnsureLaserSlots(50);
        settings.Lasers[0].Active = true;
        settings.Lasers[0].Address = "127.0.0.1";
        settings.Lasers[1].Active = true;
        // A host name rather than an IP address, so it is reported as InvalidAddress.
        settings.Lasers[1].Address = "kein-host";
        var reported = new TaskCompletionSource<IReadOnlyList<LaserNetworkStatus>>();
        using var monitor = new NetworkMonitorService();
        // TrySetResult lets later reports pass without throwing once the first one has set the
        // result.
        monitor.StatusUpdated += (_, statuses) => reported.TrySetResult(statuses);

        monitor.Start(settings, 1);
        var result = await reported.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // Only the two active slots out of 50 appear in the report.
        Assert.Equal(2, result.Count);
        Assert.Equal(LaserReachability.Reachable, result[0].State);
        Assert.InRange(result[0].RoundtripMilliseconds, 0, 650);
        Assert.Equal(LaserReachability.InvalidAddress, result[1].State);
    }
}
