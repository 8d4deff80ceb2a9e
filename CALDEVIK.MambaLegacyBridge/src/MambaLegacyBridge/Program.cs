/*
 * Starts the Mamba bridge process. It reads the pipe name and parent process id from the command
 * line, runs the bridge server over the MLD device manager until the token is canceled, and logs
 * any other failure.
 */
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.MambaLegacyBridge;

internal static class Program
{
    [STAThread]
    private static async Task Main(string[] args)
    {
        var pipeName = BridgeStartup.GetArgument(args, "--pipe") ?? "AutoLaserStudio.MambaLegacyBridge.v3";
        // A missing or non-numeric --parent gives 0.
        var parentPid = int.TryParse(BridgeStartup.GetArgument(args, "--parent"), out var value) ? value : 0;
        using var shutdown = new CancellationTokenSource();
        var logger = new BridgeLogger();
        // Receives the source whose token the server loop runs under.
        BridgeStartup.WatchParent(parentPid, shutdown);
        using var devices = new MambaLegacyDeviceManager(logger);
        using var server = new BridgeServer(pipeName, devices, logger, "CALDEVIK.MambaLegacyBridge", "Mamba");
        // Cancellation ends quietly; other exceptions are logged as FATAL. Afterwards the server,
        // then the device manager, then the token source are disposed, in reverse order of
        // declaration.
        try { await server.RunAsync(shutdown.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { logger.Write("FATAL", exception.ToString()); }
    }
}
