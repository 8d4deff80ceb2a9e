namespace CALDEVIK;

/// <summary>Start steps the Mamba and Helios bridges share: reading an argument and watching the parent.</summary>
internal static class BridgeStartup
{
    internal static string? GetArgument(string[] args, string name)
    {
        // A flag given as the last argument, with no value after it, is ignored.
        for (var index = 0; index + 1 < args.Length; index++)
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase)) return args[index + 1];
        return null;
    }

    /// <summary>
    /// Every 1.5 s this checks the parent. An exited or unreachable parent cancels shutdown, which
    /// ends RunAsync. A parent id of 0 or below starts no watch.
    /// </summary>
    internal static void WatchParent(int parentPid, CancellationTokenSource shutdown)
    {
        if (parentPid <= 0) return;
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
}
