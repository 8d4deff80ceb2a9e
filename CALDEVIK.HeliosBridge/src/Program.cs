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
        var pipeName = BridgeStartup.GetArgument(args, "--pipe") ?? "AutoLaserStudio.HeliosBridge.v3";
        var parentPid = int.TryParse(BridgeStartup.GetArgument(args, "--parent"), out var value) ? value : 0;
        using var shutdown = new CancellationTokenSource();
        var logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AutoLaserStudio", "Logs");
        if (BridgeLogger.FileLoggingEnabled) Directory.CreateDirectory(logDirectory);
        using var logger = new BridgeLogger(BridgeLogger.FileLoggingEnabled ? Path.Combine(logDirectory, "HeliosBridge.log") : null);
        BridgeStartup.WatchParent(parentPid, shutdown);
        // Disposal runs in reverse order, so the server stops first and then the channels stop
        // their output and the library is released.
        using var devices = new HeliosDeviceManager(logger);
        using var server = new BridgeServer(pipeName, devices, logger, "CALDEVIK.HeliosBridge", "Helios");
        try { await server.RunAsync(shutdown.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { logger.Write("FATAL", exception.ToString()); }
    }
}
