/*
 * Locates the audio and figure files for the current show. SetShow must run first: it clears the
 * per-show cache and derives the show folder and a temp extraction folder named from a hash of the
 * show path. A figure resolves to its full path if that exists, then to the first existing
 * candidate near the show or the clip's source file, and finally to a copy extracted from the show
 * file's figures/ entries. The show file is read as a zip archive. Results are cached per
 * requested name, ignoring case.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using LorriVel.Models;

namespace LorriVel.Services;

public sealed class ShowAssetResolver : IDisposable
{
    /// <summary>
    /// Null results are cached as well, so a figure that was not found is not searched again until
    /// the next SetShow.
    /// </summary>
    private readonly ConcurrentDictionary<string, string?> _resolvedFigures = new(StringComparer.OrdinalIgnoreCase);
    private string _showFile = string.Empty;
    private string _showFolder = string.Empty;
    private string _extractionFolder = string.Empty;

    public void SetShow(AlssShowData show)
    {
        _resolvedFigures.Clear();
        _showFile = show.FilePath;
        _showFolder = Path.GetDirectoryName(show.FilePath) ?? string.Empty;
        _extractionFolder = Path.Combine(Path.GetTempPath(), "ALSSMiniPlayer", BuildStableFolderName(show.FilePath));
    }

    /// <summary>
    /// Returns the first of three candidates that exists, or null if none do.
    /// </summary>
    public string? ResolveAudio(AlssShowData show)
        => new[]
        {
            show.Timeline.AudioFilePath,
            Path.Combine(_showFolder, show.Timeline.AudioFileName ?? string.Empty),
            Path.Combine(_showFolder, show.Manifest.AudioFileName ?? string.Empty)
        }.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));

    public string? ResolveFigure(AlssTimelineEvent item)
    {
        var requested = item.FigureFullPath ?? item.FigureFile ?? string.Empty;
        if (string.IsNullOrWhiteSpace(requested)) return null;
        // The cache key is the full path when present, otherwise the file name.
        return _resolvedFigures.GetOrAdd(requested, _ => ResolveFigureCore(item));
    }

    private string? ResolveFigureCore(AlssTimelineEvent item)
    {
        if (!string.IsNullOrWhiteSpace(item.FigureFullPath) && File.Exists(item.FigureFullPath))
            return item.FigureFullPath;

        // The file name is taken from FigureFile first and falls back to the full path.
        var fileName = Path.GetFileName(item.FigureFile ?? item.FigureFullPath ?? string.Empty);
        if (string.IsNullOrWhiteSpace(fileName)) return null;

        foreach (var candidate in BuildFigureCandidates(item, fileName))
        {
            if (File.Exists(candidate))
                return candidate;
        }

        return TryExtractEmbeddedFigure(fileName);
    }

    /// <summary>
    /// Candidates are produced lazily in priority order, so the search stops at the first one that
    /// exists.
    /// </summary>
    private IEnumerable<string> BuildFigureCandidates(AlssTimelineEvent item, string fileName)
    {
        yield return Path.Combine(_showFolder, fileName);
        yield return Path.Combine(_showFolder, "CALDEVIK-Files", fileName);

        var showParent = TryGetParentFolder(_showFolder);
        if (!string.IsNullOrWhiteSpace(showParent))
            yield return Path.Combine(showParent, "CALDEVIK-Files", fileName);

        if (!string.IsNullOrWhiteSpace(item.SourceFile))
        {
            var sourceFolder = TryGetDirectoryName(item.SourceFile);
            if (!string.IsNullOrWhiteSpace(sourceFolder))
            {
                yield return Path.Combine(sourceFolder, fileName);
                yield return Path.Combine(sourceFolder, "CALDEVIK-Files", fileName);
                var sourceParent = TryGetParentFolder(sourceFolder);
                if (!string.IsNullOrWhiteSpace(sourceParent))
                    yield return Path.Combine(sourceParent, "CALDEVIK-Files", fileName);
            }
        }
    }

    private static string? TryGetDirectoryName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Path.GetDirectoryName(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private static string? TryGetParentFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Directory.GetParent(path)?.FullName; }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private string? TryExtractEmbeddedFigure(string fileName)
    {
        if (string.IsNullOrWhiteSpace(_showFile) || !File.Exists(_showFile)) return null;
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(_showFile);
            var entry = archive.Entries.FirstOrDefault(e =>
                e.FullName.StartsWith("figures/", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetFileName(e.FullName), fileName, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            Directory.CreateDirectory(_extractionFolder);
            var safeName = MakeSafeFileName(fileName);
            var targetPath = Path.Combine(_extractionFolder, safeName);
            // Extracts only when the target is missing or its size differs from the entry,
            // otherwise the earlier copy is reused. Any failure while opening or extracting
            // returns null.
            if (!File.Exists(targetPath) || new FileInfo(targetPath).Length != entry.Length)
                entry.ExtractToFile(targetPath, true);
            return targetPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Hash of the uppercased full path: start at 17, then hash = hash × 31 + char, wrapping on
    /// overflow, written as 8 hex digits. Paths that differ only in case share a folder.
    /// </summary>
    private static string BuildStableFolderName(string path)
    {
        unchecked
        {
            var hash = 17;
            var normalized = Path.GetFullPath(path).ToUpperInvariant();
            foreach (var ch in normalized) hash = (hash * 31) + ch;
            return ((uint)hash).ToString("X8");
        }
    }

    private static string MakeSafeFileName(string value)
    {
        foreach (var ch in Path.GetInvalidFileNameChars())
            value = value.Replace(ch, '_');
        return value;
    }

    public void Dispose()
    {
        _resolvedFigures.Clear();
    }
}
