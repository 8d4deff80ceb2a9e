using System.Diagnostics;

namespace CALDEVIK.LumaxBridge;

// The bridge is an isolated 32-bit worker. AutoLaserStudio's 64-bit process is
// a supervisor for this helper; it never loads the Lumax DLL in-process.
internal static class Program
{
    [STAThread]
    private static async Task Main(string[] args)
    {
        // A 64-bit instance exits at once, so only the 32-bit bridge ever serves the pipe.
        if (Environment.Is64BitProcess)
        {
            // Never expose a named pipe from a 64-bit recovery instance. Two
            // servers can otherwise accept the same connection and compete.
            return;
        }

        var pipeName = ReadArgument(args, "--pipe") ?? "AutoLaserStudio.LumaxBridge.v3";
        var parentProcessId = ReadIntegerArgument(args, "--parent");
        string? logPath = null;

        // Diagnostic logging is deliberately opt-in. The default path allocates
        // no log object and never creates or appends a plain-text file.
        if (BridgeLogger.FileLoggingEnabled)
        {
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "AutoLaserStudio", "Logs");
            Directory.CreateDirectory(logDirectory);
            logPath = Path.Combine(logDirectory, "LumaxBridge.log");
        }

        using var logger = new BridgeLogger(logPath);
        using var devices = new LumaxDeviceManager(logger);
        using var server = new BridgeServer(pipeName, devices, logger, "CALDEVIK.LumaxBridge", "Lumax");
        using var shutdown = new CancellationTokenSource();
        // Without a valid --parent id, parent monitoring is skipped and only the server decides
        // when to stop.
        var parentMonitor = parentProcessId > 0
            ? MonitorParentAsync(parentProcessId, shutdown, logger)
            : Task.CompletedTask;

        try
        {
            await server.RunAsync(shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
        {
            logger.Write("INFO", "Bridge shutdown requested because the parent process ended.");
        }
        catch (Exception ex)
        {
            logger.Write("FATAL", ex.ToString());
        }
        finally
        {
            // The helper is the hardware owner.
            // Any shutdown path must stop every initialized scanner before the
            // DLLs are unloaded by disposable resources.
            devices.StopAll();
            // Cancelling after StopAll also ends the parent monitor, which is awaited so it
            // finishes before the logger is disposed.
            shutdown.Cancel();
            try { await parentMonitor.ConfigureAwait(false); } catch { }
        }
    }

    private static async Task MonitorParentAsync(
        int parentProcessId, CancellationTokenSource shutdown, BridgeLogger logger)
    {
        try
        {
            using var parent = Process.GetProcessById(parentProcessId);
            logger.Write("INFO", $"Monitoring AutoLaserStudio parent process {parentProcessId}.");
            await parent.WaitForExitAsync(shutdown.Token).ConfigureAwait(false);
            if (!shutdown.IsCancellationRequested)
            {
                logger.Write("WARN", "AutoLaserStudio parent process ended; stopping all hardware output.");
                shutdown.Cancel();
            }
        }
        catch (OperationCanceledException)
        {
            // Normal bridge shutdown cancelled the monitor.
        }
        catch (Exception ex)
        {
            // Losing parent supervision is a liveness issue with a safety cost:
            // the bridge could outlive an unexpected host failure. Stop output
            // instead of continuing indefinitely without its supervisor.
            logger.Write("WARN", "Parent process monitor failed: " + ex.Message);
            if (!shutdown.IsCancellationRequested) shutdown.Cancel();
        }
    }

    private static string? ReadArgument(string[] args, string name)
    {
        // The loop stops one before the end because each flag needs a following value; a flag
        // given last is treated as absent.
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }

    /// <summary>
    /// A missing or non-numeric value gives 0, which turns parent monitoring off.
    /// </summary>
    private static int ReadIntegerArgument(string[] args, string name) =>
        int.TryParse(ReadArgument(args, name), out var value) ? value : 0;
}
