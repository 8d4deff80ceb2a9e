namespace CALDEVIK.MambaLegacyBridge;

internal static class MambaDriverDiscovery
{
    /// <summary>
    /// Returns each .mld file once, as a full path, from the bundled folders, from
    /// CALDEVIK_MAMBA_DRIVER_PATHS and from the usual install folders. Roots that are missing or
    /// unreadable are skipped silently.
    /// </summary>
    internal static IEnumerable<string> FindDriverFiles()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddRoot(roots, Path.Combine(AppContext.BaseDirectory, "Drivers"));
        AddRoot(roots, Path.Combine(AppContext.BaseDirectory, "MambaDrivers"));
        var configuredRoots = Environment.GetEnvironmentVariable("CALDEVIK_MAMBA_DRIVER_PATHS");
        if (string.IsNullOrWhiteSpace(configuredRoots) is false)
            foreach (var part in configuredRoots.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) AddRoot(roots, part);
        foreach (var special in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.CommonApplicationData })
        {
            var baseFolder = Environment.GetFolderPath(special);
            if (string.IsNullOrWhiteSpace(baseFolder)) continue;
            AddRoot(roots, Path.Combine(baseFolder, "MediaLas"));
            AddRoot(roots, Path.Combine(baseFolder, "Mamba"));
            AddRoot(roots, Path.Combine(baseFolder, "Mamba Black"));
            AddRoot(roots, Path.Combine(baseFolder, "Mamba 2"));
            AddRoot(roots, Path.Combine(baseFolder, "Mamba 3"));
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            IEnumerable<string> files;
            // A root that cannot be listed is skipped whole; subfolders that may not be read are
            // skipped while enumerating (no attributes are skipped, as with AllDirectories).
            try { files = Directory.EnumerateFiles(root, "*.mld", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }); }
            catch { continue; }
            foreach (var file in files)
            {
                string fullPath;
                try { fullPath = Path.GetFullPath(file); }
                catch { continue; }
                var name = Path.GetFileName(fullPath);
                // Files named LD2000, or lying anywhere under a Pangolin path, are excluded from
                // loading.
                if (name.Contains("LD2000", StringComparison.OrdinalIgnoreCase) ||
                    fullPath.Contains("Pangolin", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A file reachable from overlapping roots is still yielded only once.
                if (seen.Add(fullPath)) yield return fullPath;
            }
        }
    }

    private static void AddRoot(HashSet<string> roots, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            var full = Path.GetFullPath(path);
            if (Directory.Exists(full)) roots.Add(full);
        }
        catch { }
    }
}
