/*
 * Drives DacBridgeRouter against a local Ether Dream DAC started from EtherDreamDacStandIn. It
 * covers scanning, sending frames to two device kinds in one update, stopping, disposing, and
 * starting a bridge again after it was killed. Bridges are seen as CALDEVIK.EtherDreamBridge
 * processes. A snapshot of the bridges already running is taken before the router acts, so only
 * the router's own bridges count. Every frame comes from Frame, which builds one point for laser 1
 * at the given address.
 */
using System.Diagnostics;
using CALDEVIK.LumaxBridge.Protocol;
using LorriVel.Hardware;
using LorriVel.Hardware.Bridge;
using Stubs.EtherDreamDac;

namespace LorriVel.Tests;

/// <summary>The router in the player's assembly drives the built Ether Dream and Mamba bridges and their stand-ins.</summary>
public sealed class DacBridgeRouterTests
{
    /// <summary>
    /// The address the scan reports for the local DAC; frames sent to it reach that DAC.
    /// </summary>
    private const string Address = "etherdream:127.0.0.1";
    /// <summary>
    /// Upper bound for each wait on the DAC's points or stop count.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task ScanListsTheStandInDac()
    {
        using EtherDreamDacStandIn dac = EtherDreamDacStandIn.Start();
        using DacBridgeRouter router = new();

        IReadOnlyList<BridgeDeviceDescriptor> devices = await router.ScanDevicesAsync(CancellationToken.None);

        Assert.Contains(devices, device => device.Address == Address && device.Kind == "Ether Dream");
    }

    [Fact]
    public async Task FramesReachTheDacAndTheMambaDriverWhileARejectedAddressFailsOnlyItsFrame()
    {
        string log = Path.GetTempFileName();
        // The router starts the Mamba bridge, which inherits this and hands it to the stand-in driver.
        Environment.SetEnvironmentVariable("MAMBA_DRIVER_LOG", log);
        using EtherDreamDacStandIn dac = EtherDreamDacStandIn.Start();
        using DacBridgeRouter router = new();
        // The scan yields the Mamba device, whose address and kind the second frame takes.
        BridgeDeviceDescriptor mamba = (await router.ScanDevicesAsync(CancellationToken.None)).First(device => device.Kind == "Mamba MLD");

        DacBridgeUpdateResult result = await router.UpdateFramesAsync(
            [Frame(Address), Frame(mamba.Address) with { DeviceKind = mamba.Kind }, Frame("etherdream:not-an-ip")], CancellationToken.None);
        // Cleared once the frames are sent, so processes started later in the run do not inherit
        // the log path.
        Environment.SetEnvironmentVariable("MAMBA_DRIVER_LOG", null);

        Assert.Equal((2, 1), (result.SubmittedFrames, result.FailedFrames));
        Assert.Contains("etherdream:not-an-ip", Assert.Single(result.Errors));
        // The red 40000 and green 20000 of Frame's point must arrive at the DAC.
        Assert.True(dac.WaitForPoints(points => points.Any(p => p is { R: 40000, G: 20000 }), Timeout));
        // The driver's draw line begins with the last character of the Mamba address and the
        // frame's 20000 value.
        Assert.Contains(File.ReadAllLines(log), line => line.StartsWith($"draw {mamba.Address[^1]} 20000 1: 1024,1024,"));
        File.Delete(log);
    }

    [Fact]
    public async Task StopsReachTheBridgeAndDisposeEndsIt()
    {
        using EtherDreamDacStandIn dac = EtherDreamDacStandIn.Start();
        int[] otherBridges = BridgeProcessIds();
        // Not in a using block, because the test calls Dispose itself to check that it ends the
        // bridge.
        DacBridgeRouter router = new();
        await router.UpdateFramesAsync([Frame(Address)], CancellationToken.None);
        Assert.True(dac.WaitForPoints(points => points.Count > 0, Timeout));

        await router.StopDeviceAsync(Address, "Ether Dream", CancellationToken.None);
        // StopDeviceAsync brings the DAC's stop count to one, and StopAllAsync later brings it to
        // two.
        Assert.True(SpinWait.SpinUntil(() => dac.StopCount == 1, Timeout));
        int sent = dac.Points.Count;
        await router.UpdateFramesAsync([Frame(Address)], CancellationToken.None);
        // A stopped device takes frames again, so the point count must grow past its value at the
        // stop.
        Assert.True(dac.WaitForPoints(points => points.Count > sent, Timeout));
        await router.StopAllAsync(CancellationToken.None);
        Assert.True(SpinWait.SpinUntil(() => dac.StopCount == 2, Timeout));

        router.Dispose();
        // Any bridge process missing from the earlier snapshot would mean Dispose left it running.
        Assert.Empty(BridgeProcessIds().Except(otherBridges));
    }

    [Fact]
    public async Task ABridgeThatHasGoneAwayIsStartedAgainOnTheNextFrame()
    {
        using EtherDreamDacStandIn dac = EtherDreamDacStandIn.Start();
        int[] otherBridges = BridgeProcessIds();
        using DacBridgeRouter router = new();
        await router.UpdateFramesAsync([Frame(Address)], CancellationToken.None);
        // Only bridges started by this router are killed. Each is awaited until it exits, so the
        // next update finds it gone.
        foreach (int id in BridgeProcessIds().Except(otherBridges))
        {
            using Process bridge = Process.GetProcessById(id);
            bridge.Kill();
            bridge.WaitForExit();
        }

        DacBridgeUpdateResult result = await router.UpdateFramesAsync([Frame(Address)], CancellationToken.None);

        // The router starts the bridge again, and the frame still counts as submitted.
        Assert.Equal(1, result.SubmittedFrames);
    }

    /// <summary>
    /// Ids of running bridge processes by name, including any started by other tests or runs.
    /// </summary>
    private static int[] BridgeProcessIds()
        => Process.GetProcessesByName("CALDEVIK.EtherDreamBridge").Select(static process => process.Id).ToArray();

    private static HardwareLaserFrame Frame(string address)
        => new(1, address, "Ether Dream", 20_000, [new BridgePoint20(0x4000, 0x4000, 40000, 20000, 0, 40000)]);
}
