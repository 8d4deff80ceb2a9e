/*
 * Runs the HeliosBridge process with HELIOS_DAC_RECORD pointing at a temporary file. Through the
 * lines found in that file, it checks that the one listed device draws a frame and stops. A second
 * test checks that a frame for an address the scan did not list is rejected.
 */
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.Bridges.Tests;

public sealed class HeliosBridgeTests
{
    [Fact]
    public async Task BridgeListsTheUsbDacDrawsAFrameStopsAndShutsDown()
    {
        string record = Path.GetTempFileName();
        try
        {
            using var bridge = new BridgeProcess("CALDEVIK.HeliosBridge", ("HELIOS_DAC_RECORD", record));

            (BridgeResponse ping, _) = await bridge.SendAsync(BridgeCommand.Ping);
            Assert.Equal("CALDEVIK.HeliosBridge ready", ping.Message);

            BridgeDeviceDescriptor device = Assert.Single(await bridge.ScanAsync());
            Assert.Equal(("helios:0", "Helios USB"), (device.Address, device.Kind));

            (BridgeResponse update, _) = await bridge.SendAsync(BridgeCommand.UpdateFrame, LumaxBridgeProtocol.EncodeFrame(BridgeProcess.Frame(
                device.Address, device.Kind, new BridgePoint20(0x4000, 0x8000, 0, 65535, 0, 65535), new BridgePoint20(0xC000, 0x8000, 65535, 0, 0, 65535))));
            // In the record, 0x4000 shows as 1024, 0x8000 as 2048, 0xC000 as 3072 and 65535 as
            // 255.
            Assert.True(update.Success, update.Message);
            // 12-bit position and 8-bit colour, as the DAC takes them.
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(record).Contains(" 1024,2048,0,255,0,255 3072,2048,255,0,0,255"), 10_000));

            Assert.True((await bridge.SendAsync(BridgeCommand.StopDevice, BridgeProcess.AddressPayload(device.Address))).Response.Success);
            // The stop must be the last line written, after the frame lines.
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllLines(record).LastOrDefault() == "stop", 5000));

            Assert.True((await bridge.SendAsync(BridgeCommand.Shutdown)).Response.Success);
            Assert.True(bridge.Process!.WaitForExit(10_000));
        }
        finally
        {
            // The temporary file is deleted even when an assertion fails.
            File.Delete(record);
        }
    }

    [Fact]
    public async Task FrameForAnAddressTheScanDidNotListFailsAndTheBridgeGoesOn()
    {
        using var bridge = new BridgeProcess("CALDEVIK.HeliosBridge");

        await bridge.AssertFrameRejectedAsync("helios:7", "Helios USB");
        Assert.True((await bridge.SendAsync(BridgeCommand.Shutdown)).Response.Success);
    }
}
