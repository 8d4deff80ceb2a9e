/*
 * Runs the MambaLegacyBridge process with MAMBA_DRIVER_LOG pointing at a temporary file. It checks
 * the log lines expected for two listed devices, a drawn frame and a stop. A second test checks
 * that a frame for an unlisted address is rejected.
 */
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.Bridges.Tests;

public sealed class MambaLegacyBridgeTests
{
    [Fact]
    public async Task BridgeListsTheDriversDevicesDrawsAFrameStopsAndShutsDown()
    {
        string log = Path.GetTempFileName();
        using var bridge = new BridgeProcess("CALDEVIK.MambaLegacyBridge", ("MAMBA_DRIVER_LOG", log));

        (BridgeResponse ping, _) = await bridge.SendAsync(BridgeCommand.Ping);
        Assert.Equal("CALDEVIK.MambaLegacyBridge ready", ping.Message);

        BridgeDeviceDescriptor[] devices = await bridge.ScanAsync();
        Assert.Equal(2, devices.Length);
        // Addresses are mamba:, twelve upper-case hex digits and an index; the second device
        // differs from the first only in its final 0 turned to 1.
        Assert.Matches("^mamba:[0-9A-F]{12}:0$", devices[0].Address);
        Assert.Equal(devices[0].Address[..^1] + "1", devices[1].Address);

        Assert.True((await bridge.SendAsync(BridgeCommand.SetOutputActive, [1])).Response.Success);
        (BridgeResponse update, _) = await bridge.SendAsync(BridgeCommand.UpdateFrame, LumaxBridgeProtocol.EncodeFrame(BridgeProcess.Frame(devices[1].Address, devices[1].Kind,
            new BridgePoint20(0x4000, 0xC000, 65535, 0, 0, 65535), new BridgePoint20(0xC000, 0x4000, 0, 65535, 0, 0), new BridgePoint20(0xFFFF, 0, 0, 0, 0, 0))));
        Assert.True(update.Success, update.Message);
        // The log is read without waiting, so the draw must be logged before UpdateFrame returns;
        // 3 is the point count, and 0x4000 shows as 1024, 0xC000 as 3071 and 0xFFFF as 4095.
        Assert.Contains("draw 1 20000 3: 1024,3071,255,0,0,255 3071,1024,0,255,0,0 4095,0,0,0,0,0", File.ReadAllLines(log));

        Assert.True((await bridge.SendAsync(BridgeCommand.StopDevice, BridgeProcess.AddressPayload(devices[1].Address))).Response.Success);
        Assert.Equal("halt 1", File.ReadAllLines(log)[^1]);

        Assert.True((await bridge.SendAsync(BridgeCommand.Shutdown)).Response.Success);
        Assert.True(bridge.Process!.WaitForExit(10_000));
        File.Delete(log);
    }

    [Fact]
    public async Task FrameForAnAddressNoScanFoundFailsAndTheBridgeGoesOn()
    {
        using var bridge = new BridgeProcess("CALDEVIK.MambaLegacyBridge");
        Assert.True((await bridge.SendAsync(BridgeCommand.SetOutputActive, [1])).Response.Success);

        await bridge.AssertFrameRejectedAsync("mamba:000000000000:0", "Mamba MLD");
        Assert.True((await bridge.SendAsync(BridgeCommand.Shutdown)).Response.Success);
    }
}
