/*
 * Loads and saves player settings as indented JSON in the machine-wide application data folder.
 * Load falls back to fresh settings when the file is missing, unreadable or deserializes to null.
 * Both paths are normalized to 50 laser slots and exactly three safety zones. Fresh settings also
 * try to import a default preset, if one is found. Save writes a temporary file and then moves it
 * over the real one.
 */
using System.IO;
using System.Text.Json;
using LorriVel.Models;

namespace LorriVel.Services;

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    public string SettingsPath { get; }

    public SettingsService()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AutoLaserStudio", "Config");
        SettingsPath = Path.Combine(root, "ALSSMiniPlayer.settings.json");
    }

    public MiniPlayerSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var settings = JsonSerializer.Deserialize<MiniPlayerSettings>(File.ReadAllText(SettingsPath), Options);
                if (settings != null)
                {
                    settings.EnsureLaserSlots(50);
                    EnsureSafetyZones(settings);
                    return settings;
                }
            }
        }
        catch
        {
        }

        // Also reached after any exception while reading or parsing the file.
        var fresh = new MiniPlayerSettings();
        fresh.EnsureLaserSlots(50);
        EnsureSafetyZones(fresh);
        var importService = new CaldevikPresetImportService();
        var defaultPreset = importService.FindDefaultPreset();
        // The import result is ignored; the fresh settings are returned whether or not it
        // succeeded.
        if (!string.IsNullOrWhiteSpace(defaultPreset))
            importService.TryImport(defaultPreset!, fresh, out _);
        return fresh;
    }

    private static void EnsureSafetyZones(MiniPlayerSettings settings)
    {
        settings.Safety ??= new SafetyConfiguration();
        settings.Safety.Zones ??= new();
        // New zones are numbered by position, so an empty list becomes zones 1, 2 and 3; extra
        // zones are trimmed from the end.
        while (settings.Safety.Zones.Count < 3)
            settings.Safety.Zones.Add(new() { Index = settings.Safety.Zones.Count + 1 });
        while (settings.Safety.Zones.Count > 3)
            settings.Safety.Zones.RemoveAt(settings.Safety.Zones.Count - 1);
    }

    public void Save(MiniPlayerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var tempPath = SettingsPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, Options));
        // Because the JSON goes to the .tmp file first, a failure during writing leaves the
        // existing settings file untouched.
        File.Move(tempPath, SettingsPath, overwrite: true);
    }
}
