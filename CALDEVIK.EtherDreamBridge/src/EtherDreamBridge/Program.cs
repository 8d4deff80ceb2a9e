/*
 * Starts the Ether Dream bridge process. It reads the pipe name and an optional parent process id
 * from the command line, sets up optional file logging, and runs a BridgeServer over an
 * EtherDreamDeviceManager until it is cancelled or fails. A shared CancellationTokenSource ties
 * shutdown to the parent process, so output stops when the parent exits. On the way out, device
 * channels are stopped before the token is cancelled and the monitor task is awaited.
 */
using System.Diagnostics;
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK.EtherDreamBridge;

/// <summary>
/// Ether-Dream-Unterprozess im x64 Studio.
/// </summary>
internal static class Program
{
    [STAThread]
    private static async Task Main(string[] args)
    {
        // A 32-bit process exits at once, without logging or starting the server.
        if (!Environment.Is64BitProcess)
        {
            return;
        }
        string pipeName = ReadArgument(args, "--pipe")
            ?? "AutoLaserStudio.EtherDreamBridge.v3";
        // A missing or non-numeric --parent value gives 0, which turns parent monitoring off.
        int parentProcessId = int.TryParse(
            ReadArgument(args, "--parent"),
            out int parsedParent)
            ? parsedParent
            : 0;
        string? logPath = null;
        if (BridgeLogger.FileLoggingEnabled)
        {
            string logDir = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData),
                "AutoLaserStudio", "Logs");
            Directory.CreateDirectory(logDir);
            logPath = Path.Combine(logDir, "EtherDreamBridge.log");
        }
        using BridgeLogger logger = new(logPath);
        using EtherDreamDeviceManager devices = new(logger);
        using BridgeServer server = new(pipeName, devices, logger, "CALDEVIK.EtherDreamBridge", "Ether Dream");
        using CancellationTokenSource shutdown = new();
        Task parentMonitor = parentProcessId > 0
            ? MonitorParentAsync(parentProcessId, shutdown, logger)
            : Task.CompletedTask;
        try
        {
            // Cancellation caused by shutdown ends normally; any other exception is logged as
            // FATAL and not rethrown.
            await server.RunAsync(shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            logger.Write("FATAL", ex.ToString());
        }
        finally
        {
            // Output is stopped here, before the using declarations dispose the server and device
            // manager in reverse order once Main returns.
            devices.StopAll();
            shutdown.Cancel();
            try
            {
                // Errors from the monitor are swallowed so they cannot escape Main during
                // shutdown.
                await parentMonitor.ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    private static async Task MonitorParentAsync(
        int processId,
        CancellationTokenSource shutdown,
        BridgeLogger logger)
    {
        // If the parent is already gone, GetProcessById throws and the catch-all below cancels
        // shutdown, so the bridge exits in that case too.
        try
        {
            using Process parent = Process.GetProcessById(processId);
            await parent.WaitForExitAsync(shutdown.Token).ConfigureAwait(false);
            // Skips the warning when shutdown was already requested elsewhere.
            if (!shutdown.IsCancellationRequested)
            {
                logger.Write("WARN", "Parent process ended; stopping Ether Dream output.");
                shutdown.Cancel();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (!shutdown.IsCancellationRequested)
            {
                shutdown.Cancel();
            }
        }
    }

    private static string? ReadArgument(string[] args, string name)
    {
        // The loop stops one short of the end because a name needs a following value. The first
        // case-insensitive match wins, so --pipe given as the last argument returns null.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return null;
    }
}
