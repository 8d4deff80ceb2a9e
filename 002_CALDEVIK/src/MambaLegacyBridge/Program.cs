using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.MambaLegacyBridge;

internal static class Program
{
    [STAThread]
    private static async Task Main(string[] args)
    {
        // Both arguments are optional. Without --parent, or with a value that is not a positive
        // number, no parent watch is started.
        var pipeName = GetArgument(args, "--pipe") ?? "AutoLaserStudio.MambaLegacyBridge.v3";
        var parentPid = int.TryParse(GetArgument(args, "--parent"), out var value) ? value : 0;
        using var shutdown = new CancellationTokenSource();
        var logger = new BridgeLogger();
        if (parentPid > 0)
        {
            // Every 1.5 s this checks the parent. An exited or unreachable parent cancels
            // shutdown, which ends RunAsync.
            _ = Task.Run(async () =>
            {
                while (!shutdown.IsCancellationRequested)
                {
                    await Task.Delay(1500, shutdown.Token).ConfigureAwait(false);
                    try { using var process = System.Diagnostics.Process.GetProcessById(parentPid); if (process.HasExited) break; }
                    catch { break; }
                }
                try { shutdown.Cancel(); } catch { }
            });
        }
        // Disposal runs in reverse order, so the server stops first and then the devices halt and
        // unload their drivers.
        using var devices = new MambaLegacyDeviceManager(logger);
        using var server = new BridgeServer(pipeName, devices, logger, "CALDEVIK.MambaLegacyBridge", "Mamba");
        try { await server.RunAsync(shutdown.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { logger.Write("FATAL", exception.ToString()); }
    }

    private static string? GetArgument(string[] args, string name)
    {
        // A flag given as the last argument, with no value after it, is ignored.
        for (var index = 0; index + 1 < args.Length; index++)
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase)) return args[index + 1];
        return null;
    }
}
