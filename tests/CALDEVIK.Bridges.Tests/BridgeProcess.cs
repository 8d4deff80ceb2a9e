/*
 * Runs one bridge for a test and talks to it over a named pipe. The constructor either starts the
 * bridge dll under dotnet with a fresh pipe name or joins a server already running in the test
 * process, and then connects. SendAsync writes one numbered request and reads one reply, failing
 * the test if the reply's command or number differ. The scan, frame and address helpers build on
 * SendAsync. Dispose closes the pipe and, for a started process, waits for it to end.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.Bridges.Tests;

/// <summary>Starts a built bridge as the player does and speaks the pipe protocol with it.</summary>
internal sealed class BridgeProcess : IDisposable
{
    private readonly NamedPipeClientStream _pipe;
    private int _requestId;

    /// <summary>Null when the bridge's server runs in the test process.</summary>
    internal Process? Process { get; }

    /// <summary>
    /// A fresh Guid in the pipe name keeps each instance on its own pipe, so a bridge left from an
    /// earlier test is never reached.
    /// </summary>
    internal BridgeProcess(string assemblyName, params (string Name, string Value)[] environment)
        : this($"{assemblyName}.Test.{Guid.NewGuid():N}", assemblyName, environment)
    {
    }

    /// <summary>Without an assembly name, connects to a server already serving pipeName in-process.</summary>
    internal BridgeProcess(string pipeName, string? assemblyName, params (string Name, string Value)[] environment)
    {
        if (assemblyName is not null)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll"), "--pipe", pipeName, "--parent", Environment.ProcessId.ToString() },
            };
            foreach ((string name, string value) in environment) start.Environment[name] = value;
            Process = Process.Start(start)!;
        }
        _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Connect throws if the bridge has not opened the pipe within 20 seconds, and that time
        // also covers the bridge's start-up.
        _pipe.Connect(20_000);
    }

    internal async Task<(BridgeResponse Response, byte[] Data)> SendAsync(BridgeCommand command, byte[]? payload = null)
    {
        // Exactly one reply is read per request, so calls must be awaited one after another; ids
        // start at 1 for each instance.
        int requestId = ++_requestId;
        await LumaxBridgeProtocol.WriteMessageAsync(_pipe, command, requestId, payload ?? [], CancellationToken.None);
        (BridgeCommand replyCommand, int replyId, byte[] reply) = await LumaxBridgeProtocol.ReadMessageAsync(_pipe, CancellationToken.None);
        Assert.Equal((command, requestId), (replyCommand, replyId));
        BridgeResponse response = LumaxBridgeProtocol.DecodeResponse(reply);
        return (response, response.Payload);
    }

    internal async Task<BridgeDeviceDescriptor[]> ScanAsync(BridgeCommand command = BridgeCommand.ScanDevices)
    {
        (BridgeResponse response, byte[] data) = await SendAsync(command);
        Assert.True(response.Success, response.Message);
        return JsonSerializer.Deserialize<BridgeDeviceDescriptor[]>(data)!;
    }

    /// <summary>A frame for an address the bridge rejects fails naming it, and the bridge goes on serving.</summary>
    internal async Task AssertFrameRejectedAsync(string address, string kind)
    {
        (BridgeResponse update, _) = await SendAsync(BridgeCommand.UpdateFrame,
            LumaxBridgeProtocol.EncodeFrame(Frame(address, kind, new BridgePoint20(1, 1, 1, 1, 1, 1))));
        Assert.False(update.Success);
        Assert.Contains(address, update.Message);
        Assert.True((await SendAsync(BridgeCommand.Ping)).Response.Success);
    }

    internal static byte[] AddressPayload(string address)
    {
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory)) LumaxBridgeProtocol.WriteString(writer, address);
        return memory.ToArray();
    }

    internal static BridgeFrameMessage Frame(string address, string kind, params BridgePoint20[] points) =>
        new(1, address, kind, 20_000, points);

    public void Dispose()
    {
        _pipe.Dispose();
        if (Process is null) return;
        // The pipe is closed first; a bridge still running 5 seconds later is killed together with
        // its child processes.
        if (!Process.WaitForExit(5000)) Process.Kill(entireProcessTree: true);
        Process.Dispose();
    }
}
