namespace CALDEVIK.HeliosBridge;

/// <summary>
/// Helios-Unterprozess des Studios.
/// </summary>
internal static class Program
{
    [STAThread]
    private static async Task Main(string[] args)
    {
        // Both arguments are optional. Without --parent, or with a value that is not a positive
        // number, no parent watch is started.
        var pipeName = GetArgument(args, "--pipe") ?? "AutoLaserStudio.HeliosBridge.v3";
        var parentPid = int.TryParse(GetArgument(args, "--parent"), out var value) ? value : 0;
        using var shutdown = new CancellationTokenSource();
        var logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AutoLaserStudio", "Logs");
        if (BridgeLogger.FileLoggingEnabled) Directory.CreateDirectory(logDirectory);
        using var logger = new BridgeLogger(BridgeLogger.FileLoggingEnabled ? Path.Combine(logDirectory, "HeliosBridge.log") : null);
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
        // Disposal runs in reverse order, so the server stops first and then the channels stop
        // their output and the library is released.
        using var devices = new HeliosDeviceManager(logger);
        using var server = new BridgeServer(pipeName, devices, logger, "CALDEVIK.HeliosBridge", "Helios");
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
