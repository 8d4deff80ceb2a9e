using CALDEVIK.LumaxBridge.Protocol;
using Stubs.EtherDreamDac;

namespace CALDEVIK.Bridges.Tests;

public sealed class EtherDreamBridgeTests
{
    [Fact]
    public async Task BridgeFindsTheDacDrawsAFrameStopsAndShutsDown()
    {
        using EtherDreamDacStandIn dac = EtherDreamDacStandIn.Start();
        using var bridge = new BridgeProcess("CALDEVIK.EtherDreamBridge");

        (BridgeResponse ping, _) = await bridge.SendAsync(BridgeCommand.Ping);
        Assert.True(ping.Success);
        Assert.Equal("CALDEVIK.EtherDreamBridge ready", ping.Message);

        BridgeDeviceDescriptor device = Assert.Single(await bridge.ScanAsync(), d => d.Address == "etherdream:127.0.0.1");
        Assert.Equal("Ether Dream", device.Kind);

        BridgePoint20[] square =
        [
            new(0x4000, 0x4000, 65535, 0, 0, 65535),
            new(0xC000, 0x4000, 0, 65535, 0, 65535),
            new(0xC000, 0xC000, 0, 0, 65535, 65535),
            new(0x4000, 0xC000, 65535, 65535, 65535, 65535),
        ];
        (BridgeResponse update, _) = await bridge.SendAsync(BridgeCommand.UpdateFrame,
            LumaxBridgeProtocol.EncodeFrame(BridgeProcess.Frame(device.Address, device.Kind, square)));
        Assert.True(update.Success, update.Message);
        // Coordinates arrive centred by subtracting 0x8000: the green corner sent as 0xC000,
        // 0x4000 is expected as X 0x4000, Y -0x4000.
        Assert.True(dac.WaitForPoints(points => points.Any(p => p is { X: 0x4000, Y: -0x4000, G: 65535 }), TimeSpan.FromSeconds(10)));

        Assert.True((await bridge.SendAsync(BridgeCommand.StopDevice, BridgeProcess.AddressPayload(device.Address))).Response.Success);
        Assert.True(SpinWait.SpinUntil(() => dac.StopCount > 0, 5000));

        (BridgeResponse shutdown, _) = await bridge.SendAsync(BridgeCommand.Shutdown);
        Assert.True(shutdown.Success);
        Assert.True(bridge.Process!.WaitForExit(10_000));
    }

    [Fact]
    public async Task FrameForAnAddressThatIsNoIpFailsAndTheBridgeGoesOn()
    {
        using var bridge = new BridgeProcess("CALDEVIK.EtherDreamBridge");

        await bridge.AssertFrameRejectedAsync("etherdream:not-an-ip", "Ether Dream");
        Assert.True((await bridge.SendAsync(BridgeCommand.Shutdown)).Response.Success);
    }
}
