using System.Runtime.InteropServices;
using CALDEVIK.LumaxBridge;
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.Bridges.Tests;

/// <summary>
/// The bridge is a 32-bit process, which does not run here, so its server and manager run in the
/// test process against the lumax.dll stand-in (stubs/Lumax) and are driven over the pipe.
/// </summary>
public sealed class LumaxBridgeTests
{
    // The stand-in reads its record path with getenv, which Environment.SetEnvironmentVariable does not reach.
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public async Task BridgeFindsTheCardDrawsAFrameAfterABlackPrimeStopsAndShutsDown()
    {
        string record = Path.GetTempFileName();
        setenv("LUMAX_STANDIN_RECORD", record, 1);
        await ServeAsync(async bridge =>
        {
            Assert.Equal("CALDEVIK.LumaxBridge ready", (await bridge.SendAsync(BridgeCommand.Ping)).Response.Message);
            BridgeDeviceDescriptor device = Assert.Single(await bridge.ScanAsync(BridgeCommand.ScanUsbDevices));
            Assert.Equal("usb:1", device.Address);

            BridgePoint20[] square =
            [
                new(0x4000, 0x4000, 65535, 0, 0, 65535),
                new(0xC000, 0x4000, 0, 65535, 0, 65535),
                new(0xC000, 0xC000, 0, 0, 65535, 65535),
            ];
            Assert.True((await bridge.SendAsync(BridgeCommand.UpdateFrame,
                LumaxBridgeProtocol.EncodeFrame(BridgeProcess.Frame(device.Address, device.Kind, square)))).Response.Success);
            Assert.True(SpinWait.SpinUntil(() => Frames(record).Any(f => f.Contains(" 16384,16384,65535,0,0,65535 49152,16384,0,65535,0,65535")), 5000));
            // The first frame the card gets is the channel's black prime.
            Assert.All(Frames(record)[0].Split(' ')[3..], point => Assert.EndsWith(",0,0,0,0", point));

            Assert.True((await bridge.SendAsync(BridgeCommand.StopDevice, BridgeProcess.AddressPayload(device.Address))).Response.Success);
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllLines(record).Contains("close"), 5000));
        });
        File.Delete(record);
    }

    [Fact]
    public async Task FrameForACardTheDllDoesNotReportFailsAndTheBridgeGoesOn()
    {
        await ServeAsync(bridge => bridge.AssertFrameRejectedAsync("usb:2", "Lumax USB"));
    }

    private static string[] Frames(string record) =>
        File.ReadAllLines(record).Where(line => line.StartsWith("frame ")).ToArray();

    /// <summary>Serves the pipe as Program does, lets drive speak to it, then shuts the bridge down.</summary>
    private static async Task ServeAsync(Func<BridgeProcess, Task> drive)
    {
        string pipeName = $"CALDEVIK.LumaxBridge.Test.{Guid.NewGuid():N}";
        using var logger = new BridgeLogger();
        using var devices = new LumaxDeviceManager(logger);
        using var server = new BridgeServer(pipeName, devices, logger, "CALDEVIK.LumaxBridge", "Lumax");
        Task serving = server.RunAsync(CancellationToken.None);
        using var bridge = new BridgeProcess(pipeName, assemblyName: null);
        await drive(bridge);
        Assert.True((await bridge.SendAsync(BridgeCommand.Shutdown)).Response.Success);
        Assert.True(serving.Wait(10_000));
    }
}
