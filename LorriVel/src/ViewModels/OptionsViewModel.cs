/*
 * Exposes a MiniPlayerSettings object to an options view and tracks the selected laser and safety
 * zone. Its laser list and safety configuration pass straight through to the settings, so edits
 * change that object. A separate filtered list of networked lasers changes only when
 * RefreshLanSynchronizationLasers is called.
 */
using System.Collections.ObjectModel;
using System.Linq;
using LorriVel.Models;

namespace LorriVel.ViewModels;

public sealed class OptionsViewModel : ObservableObject
{
    private LaserOutputConfig? _selectedLaser;
    private SafetyZoneConfig? _selectedSafetyZone;

    /// <summary>
    /// Prefers the first active laser with an address, then the first active laser, then the first
    /// slot, and is null if there are none. For zones, the first visible one is preferred.
    /// </summary>
    public OptionsViewModel(MiniPlayerSettings settings)
    {
        Settings = settings;
        settings.EnsureLaserSlots(50);
        SelectedLaser = settings.Lasers.FirstOrDefault(laser => laser.Active && !string.IsNullOrWhiteSpace(laser.Address))
            ?? settings.Lasers.FirstOrDefault(laser => laser.Active)
            ?? settings.Lasers.FirstOrDefault();
        SelectedSafetyZone = settings.Safety.Zones.FirstOrDefault(zone => zone.Visible)
            ?? settings.Safety.Zones.FirstOrDefault();
        RefreshLanSynchronizationLasers();
    }

    public MiniPlayerSettings Settings { get; }

    public ObservableCollection<LaserOutputConfig> Lasers => Settings.Lasers;

    public ObservableCollection<LaserOutputConfig> LanSynchronizationLasers { get; } = new();

    public SafetyConfiguration Safety => Settings.Safety;

    public LaserOutputConfig? SelectedLaser
    {
        get => _selectedLaser;
        set => SetProperty(ref _selectedLaser, value);
    }

    public SafetyZoneConfig? SelectedSafetyZone
    {
        get => _selectedSafetyZone;
        set => SetProperty(ref _selectedSafetyZone, value);
    }

    /// <summary>
    /// Clears and refills the same collection instance with active lasers that have a non-blank
    /// address, ordered by LaserId. Call this after changing Active or Address.
    /// </summary>
    public void RefreshLanSynchronizationLasers()
    {
        var lanLasers = Settings.Lasers
            .Where(laser => laser.Active && !string.IsNullOrWhiteSpace(laser.Address))
            .OrderBy(laser => laser.LaserId)
            .ToArray();

        LanSynchronizationLasers.Clear();
        foreach (var laser in lanLasers)
        {
            LanSynchronizationLasers.Add(laser);
        }
    }
}
