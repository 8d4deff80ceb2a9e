/*
 * Appends timestamped, leveled lines to an optional file path and swallows any write failure. A
 * null or blank path makes every write a no-op, and so does disposal.
 */
using System.Text;

namespace CALDEVIK;

/// <summary>Diagnostic log shared by every bridge; each names itself by its process.</summary>
internal sealed class BridgeLogger : IDisposable
{
    /// <summary>
    /// Read once, when the type is first used, so later changes to the environment variable are not
    /// seen.
    /// </summary>
    internal static bool FileLoggingEnabled { get; } = ReadFlag();
    private readonly string? _path;
    private bool _disposed;
    private readonly object _sync = new();

    internal BridgeLogger(string? path = null)
    {
        _path = path;
        // Goes through Write, so it is dropped when no path was given.
        Write("INFO", AppDomain.CurrentDomain.FriendlyName + " started. Architecture: " + (Environment.Is64BitProcess ? "x64" : "x86"));
    }

    internal void Write(string level, string message)
    {
        if (_disposed || string.IsNullOrWhiteSpace(_path))
        {
            return;
        }

        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}";
        // Serialises appends from concurrent callers so their lines do not interleave in the file.
        lock (_sync)
        {
            try
            {
                File.AppendAllText(_path, line, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }
            catch
            {
                // Bridge logging must never disturb a live show.
            }
        }
    }

    private static bool ReadFlag()
    {
        string? value = Environment.GetEnvironmentVariable("CALDEVIK_ENABLE_DIAGNOSTIC_LOGS");
        // Only "1", "true" or "yes", in any letter case, count as on; an unset variable gives
        // false.
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
        => _disposed = true;
}
