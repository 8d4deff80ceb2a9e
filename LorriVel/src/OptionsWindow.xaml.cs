using LorriVel.Hardware;
using LorriVel.Models;
using LorriVel.Services;
using LorriVel.Services.SynqRay;
using LorriVel.ViewModels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorriVel;

public partial class OptionsWindow : Window
{
    /// <summary>
    /// The settings object that every handler on this window reads and writes directly. The same
    /// instance is passed to each view model and to the hardware and measurement calls, and
    /// Save_Click persists it. Changes made here take effect in memory before anything is saved.
    /// </summary>
    private readonly MiniPlayerSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly LaserHardwareOutputService _hardware;
    private readonly NetworkMonitorService _network;
    /// <summary>
    /// This delegate is consulted only in OpenSynqRayVision_Click, where it decides whether that
    /// window may open.
    /// </summary>
    private readonly Func<bool> _isShowPlaying;
    /// <summary>
    /// While a test is running, this timer re-sends the calibration request every 100 ms. A tick
    /// does nothing while _testEnabled is false, because RefreshCalibrationOutput returns early in
    /// that case.
    /// </summary>
    private readonly DispatcherTimer _calibrationTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly NetworkSimulationService _networkSimulation = new();
    private readonly LanSynchronizationService _lanSynchronization = new();
    /// <summary>
    /// Each of these two fields holds the token source of the operation that is running, or null
    /// when nothing runs. A non-null value turns the matching button into a cancel button. Each
    /// handler's finally block clears the field only if it still refers to that handler's own
    /// session.
    /// </summary>
    private CancellationTokenSource? _networkSimulationCts;
    private CancellationTokenSource? _lanSynchronizationCts;
    /// <summary>
    /// This field is replaced when a preset is imported, so handlers read _viewModel when they run
    /// instead of keeping an earlier instance.
    /// </summary>
    private OptionsViewModel _viewModel;
    /// <summary>
    /// The pattern used by the keystone test. ToggleSafetyTest_Click overwrites it with
    /// SafetyContour. After a safety test, the keystone test therefore starts with the contour
    /// until a pattern button is clicked.
    /// </summary>
    private CalibrationPattern _pattern = CalibrationPattern.Grid;
    /// <summary>
    /// Together these flags give three states. With _testEnabled false, no test is running. With
    /// _safetyTest false, the keystone test owns the output. With both true, the safety contour
    /// owns the output. UpdateTestButtons labels the buttons from them.
    /// </summary>
    private bool _testEnabled;
    private bool _safetyTest;
    /// <summary>
    /// The Closed handler sets this flag. StartTestOutput checks it after awaiting a device scan,
    /// in case the window closed during the await.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Holds the result of the most recent DAC scan and is empty until the first one. The field is
    /// assigned only after a scan succeeds, so a failed scan keeps the previous list.
    /// </summary>
    private IReadOnlyList<DetectedDacDevice> _detectedDacs = Array.Empty<DetectedDacDevice>();

    internal OptionsWindow(
        MiniPlayerSettings settings,
        SettingsService settingsService,
        LaserHardwareOutputService hardware,
        NetworkMonitorService network,
        Func<bool> isShowPlaying)
    {
        // InitializeComponent runs first so that the named controls exist before any handler or
        // binding touches them.
        InitializeComponent();
        _settings = settings;
        _settingsService = settingsService;
        _hardware = hardware;
        _network = network;
        _isShowPlaying = isShowPlaying;
        // The view model is built over the same settings object and set as DataContext, so
        // bindings edit _settings directly.
        _viewModel = new(settings);
        DataContext = _viewModel;

        // These subscriptions attach the window to longer-lived services. The Closed handler
        // removes them so the services no longer call into a closed window.
        _calibrationTimer.Tick += (_, _) => RefreshCalibrationOutput();
        _hardware.StatusChanged += Hardware_StatusChanged;
        _network.StatusUpdated += Network_StatusUpdated;
        Loaded += OptionsWindow_Loaded;
        // Teardown on close: it cancels both background operations, stops the timer, unsubscribes
        // from the services and ends calibration if it is still active. It also sets _closed, so
        // an awaiting StartTestOutput does not restart the output afterwards.
        Closed += (_, _) =>
        {
            _closed = true;
            CancelNetworkSimulation();
            CancelLanSynchronizationMeasurement();
            _calibrationTimer.Stop();
            _hardware.StatusChanged -= Hardware_StatusChanged;
            _network.StatusUpdated -= Network_StatusUpdated;
            if (_hardware.IsCalibrationActive) _hardware.EndCalibration();
        };
    }

    /// <summary>
    /// The silent DAC scan runs first so the combo box is filled before the test laser is resolved.
    /// After that, the LAN list is refreshed and, if saved profiles exist, the status line reports
    /// them.
    /// </summary>
    private async void OptionsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // ScanStandaloneDacsAsync catches its own exceptions. With showErrors false, a failure
        // appears only in the status text and shows no dialog.
        await ScanStandaloneDacsAsync(showErrors: false);
        try { await ResolveReachableTestLaserAsync(showDialogOnFailure: false); }
        catch { /* Der Bearbeitungsdialog darf nicht an einem Testbild-Ausgangswechsel scheitern. */ }
        _viewModel.RefreshLanSynchronizationLasers();
        // Counts the lasers that already hold a valid measurement. For example, 3 such lasers give
        // "3 gespeicherte Netzwerkprofile" plus the lead reported by the hardware service. With 0,
        // the status text keeps its default.
        int saved = _viewModel.LanSynchronizationLasers.Count(laser => laser.LanSyncMeasurementValid);
        if (saved > 0)
        {
            int lead = _hardware.GetSynqRayRecommendedLeadMilliseconds(_settings);
            LanSyncStatusText.Text = $"{saved} gespeicherte Netzwerkprofile · SynqRay-Vorlauf {lead} ms";
            LanSyncStatusText.Foreground = Brushes.LightGreen;
        }

        RefreshSynqRayStatusUi();
    }

    /// <summary>
    /// Returns the selection unchanged when nothing usable is selected, when the scan fails, or
    /// when the selected address is among the connected ones. Otherwise it switches to the first
    /// active, connected laser in settings order. It returns null when no such laser exists.
    /// </summary>
    private async Task<LaserOutputConfig?> ResolveReachableTestLaserAsync(bool showDialogOnFailure = true)
    {
        LaserOutputConfig? selected = _viewModel.SelectedLaser;
        // Active != true covers both a null selection and an inactive laser. These cases return
        // the selection as it is, and StartTestOutput then rejects them with its own message.
        if (selected?.Active != true || string.IsNullOrWhiteSpace(selected.Address)) return selected;

        IReadOnlyList<string> connected;
        try { connected = await _hardware.ScanConnectedOutputAddressesAsync(); }
        catch (Exception ex)
        {
            if (showDialogOnFailure)
            {
                MessageBox.Show(
                    this,
                    "Die angeschlossenen DACs konnten nicht geprüft werden.\n\n" + ex.Message,
                    "CALDEVIK-MiniPlayer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // If the scan fails, the method falls back to the current selection, so the test is
            // still attempted on that laser.
            return selected;
        }

        // DeviceAddressesEqual trims both addresses, normalises them and compares them
        // case-insensitively, so differences in formatting do not cause a mismatch.
        if (connected.Any(address => DeviceAddressesEqual(address, selected.Address))) return selected;

        // The search takes the first match in _settings.Lasers order. For example, if the selected
        // laser 3 is unreachable while lasers 5 and 7 are connected, laser 5 is chosen.
        LaserOutputConfig? reachable = _settings.Lasers.FirstOrDefault(laser =>
            laser.Active && !string.IsNullOrWhiteSpace(laser.Address) &&
            connected.Any(address => DeviceAddressesEqual(address, laser.Address)));
        if (reachable is not null)
        {
            // Changing SelectedLaser also changes the selection in the UI.
            // RefreshCalibrationOutput reads it on each tick, so the test output follows the new
            // laser.
            _viewModel.SelectedLaser = reachable;
            CalibrationStatusText.Text = $"Laser {reachable.LaserId} · Ausgang {reachable.LastIpSegment.TrimStart('.')} automatisch gewählt – " +
                                         $"der zuvor gewählte Ausgang {selected.LastIpSegment} ist nicht erreichbar.";
            CalibrationStatusText.Foreground = Brushes.LightGreen;
            return reachable;
        }

        if (showDialogOnFailure)
        {
            // The dialog lists the addresses exactly as the scan returned them, joined with
            // commas.
            string found = connected.Count == 0 ? "Kein unterstützter DAC wurde gefunden." :
                           "Gefunden: " + string.Join(", ", connected);
            MessageBox.Show(
                this,
                "Der ausgewählte Ausgang " + selected.SelectionLabel + " ist momentan nicht erreichbar.\n\n" + found,
                "CALDEVIK-MiniPlayer",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // A null result tells StartTestOutput to start no output.
        return null;
    }

    private static bool AddressesEqual(string? left, string? right)
        => string.Equals(NormalizeAddress(left), NormalizeAddress(right), StringComparison.OrdinalIgnoreCase);

    private static string NormalizeAddress(string? value)
        => Models.DacAddressUtility.NormalizeIdentity(value);

    /// <summary>
    /// While the scan runs, the button is disabled and the combo box is refilled. The method
    /// preselects the device assigned to the selected laser, or else the first device found. Errors
    /// end in the status text, and the finally block always re-enables the button.
    /// </summary>
    private async Task ScanStandaloneDacsAsync(bool showErrors = true)
    {
        try
        {
            DacScanButton.IsEnabled = false;
            DacAssignmentStatusText.Text = "Angeschlossene DACs werden gesucht …";
            DacAssignmentStatusText.Foreground = Brushes.LightBlue;
            _detectedDacs = await _hardware.ScanConnectedOutputDevicesAsync();
            DetectedDacComboBox.ItemsSource = _detectedDacs;
            LaserOutputConfig? selected = _viewModel.SelectedLaser;
            // If the selected laser already has an address that a found device matches, that
            // device is preselected. With no selection, no device is matched.
            DetectedDacDevice? assigned = selected is null ? null : _detectedDacs.FirstOrDefault(device =>
                DeviceAddressesEqual(device.Address, selected.Address));
            // When the scan found nothing, FirstOrDefault returns null and the selection in the
            // combo box is cleared.
            DetectedDacComboBox.SelectedItem = assigned ?? _detectedDacs.FirstOrDefault();

            if (_detectedDacs.Count == 0)
            {
                DacAssignmentStatusText.Text = "Kein unterstützter DAC gefunden. IP/Adresse und DAC-Typ können weiterhin manuell in der Tabelle eingetragen werden.";
                DacAssignmentStatusText.Foreground = Brushes.Gold;
            }
            else
            {
                // The 50 outputs named in this text match the EnsureLaserSlots(50) call in
                // Save_Click.
                DacAssignmentStatusText.Text = $"{_detectedDacs.Count} DAC(s) gefunden · unabhängig von einem CALDEVIK-Preset frei auf die 50 Player-Ausgänge zuweisbar.";
                DacAssignmentStatusText.Foreground = Brushes.LightGreen;
            }
        }
        catch (Exception ex)
        {
            DacAssignmentStatusText.Text = "DAC-Suche fehlgeschlagen: " + ex.Message;
            DacAssignmentStatusText.Foreground = Brushes.OrangeRed;
            // The status text is set before the dialog, so both show the same message.
            if (showErrors) MessageBox.Show(this, DacAssignmentStatusText.Text, "CALDEVIK-MiniPlayer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            DacScanButton.IsEnabled = true;
        }
    }

    private async void ScanStandaloneDacs_Click(object sender, RoutedEventArgs e)
    {
        await ScanStandaloneDacsAsync(showErrors: true);
    }

    /// <summary>
    /// Both a selected laser and a selected detected DAC are required. The LAN list is refreshed
    /// afterwards because the assignment marks the target's measurement as invalid.
    /// </summary>
    private void AssignSelectedDac_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedLaser is null)
        {
            MessageBox.Show(this, "Bitte zuerst einen Laser-Ausgang in der Tabelle markieren.", "CALDEVIK-MiniPlayer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (DetectedDacComboBox.SelectedItem is not DetectedDacDevice device)
        {
            MessageBox.Show(this, "Bitte zuerst einen gefundenen DAC auswählen.", "CALDEVIK-MiniPlayer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The result is either an empty string or a sentence about a resolved duplicate, which is
        // appended to the status message.
        string duplicateText = AssignDeviceToLaser(device, _viewModel.SelectedLaser);
        _viewModel.RefreshLanSynchronizationLasers();
        DacAssignmentStatusText.Text = $"{device.DisplayLabel} wurde Laser {_viewModel.SelectedLaser.LaserId} zugewiesen.{duplicateText}";
        DacAssignmentStatusText.Foreground = Brushes.LightGreen;
    }

    private void AssignAllDacs_Click(object sender, RoutedEventArgs e)
    {
        if (_detectedDacs.Count == 0)
        {
            MessageBox.Show(this, "Es wurden noch keine DACs gefunden.", "CALDEVIK-MiniPlayer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Assignment starts at the selected laser's list index, or at 0 when nothing is selected.
        // Math.Max maps an index of -1, for a selection that is not in the list, to 0.
        int startIndex = _viewModel.SelectedLaser is null ? 0 : Math.Max(0, _settings.Lasers.IndexOf(_viewModel.SelectedLaser));
        // The count is limited so assignment stops at the end of the list. For example, with 4
        // DACs and a start index of 48 in 50 slots, count is min(4, 2) = 2, so indices 48 and 49
        // are filled.
        int count = Math.Min(_detectedDacs.Count, _settings.Lasers.Count - startIndex);
        for (int i = 0; i < count; i++)
        {
            // Each call checks duplicates against the current state. A DAC that is already on
            // another laser is therefore moved, not copied.
            AssignDeviceToLaser(_detectedDacs[i], _settings.Lasers[startIndex + i]);
        }

        // After assignment, the selection moves to the first laser of the assigned range.
        _viewModel.SelectedLaser = _settings.Lasers[startIndex];
        _viewModel.RefreshLanSynchronizationLasers();
        DacAssignmentStatusText.Text = $"{count} gefundene DAC(s) wurden ab Laser {startIndex + 1} fortlaufend zugewiesen.";
        DacAssignmentStatusText.Foreground = Brushes.LightGreen;
    }

    /// <summary>
    /// Unassigning resets the selected laser to an inactive ShowNET entry with no name and no
    /// address, and invalidates its measurement. Without a selection, the click does nothing.
    /// </summary>
    private void ClearDacAssignment_Click(object sender, RoutedEventArgs e)
    {
        LaserOutputConfig? laser = _viewModel.SelectedLaser;
        if (laser is null) return;

        laser.Active = false;
        laser.DeviceKind = "ShowNET";
        laser.DeviceName = string.Empty;
        laser.Address = string.Empty;
        laser.LanSyncMeasurementValid = false;
        _viewModel.RefreshLanSynchronizationLasers();
        DacAssignmentStatusText.Text = $"Die DAC-Zuordnung von Laser {laser.LaserId} wurde entfernt.";
        DacAssignmentStatusText.Foreground = (Brush)FindResource("MutedTextBrush");
    }

    /// <summary>
    /// Gives the device's address to the target and clears it from the first other laser that holds
    /// the same address. The target is activated, takes the device kind (ShowNET if the kind is
    /// blank) and the device name, and loses its measurement because that belonged to the previous
    /// device.
    /// </summary>
    private string AssignDeviceToLaser(DetectedDacDevice device, LaserOutputConfig target)
    {
        // The target itself and lasers with blank addresses are excluded. Because FirstOrDefault
        // is used, only one other laser is cleared.
        LaserOutputConfig? duplicate = _settings.Lasers.FirstOrDefault(laser =>
            !ReferenceEquals(laser, target) &&
            !string.IsNullOrWhiteSpace(laser.Address) &&
            DeviceAddressesEqual(laser.Address, device.Address));
        string result = string.Empty;
        if (duplicate is not null)
        {
            // The duplicate's DeviceKind is left as it is, unlike in ClearDacAssignment_Click.
            duplicate.Active = false;
            duplicate.Address = string.Empty;
            duplicate.DeviceName = string.Empty;
            duplicate.LanSyncMeasurementValid = false;
            result = $" Die frühere Doppelzuordnung an Laser {duplicate.LaserId} wurde gelöst.";
        }

        target.Active = true;
        target.Address = device.Address;
        target.DeviceKind = string.IsNullOrWhiteSpace(device.Kind) ? "ShowNET" : device.Kind;
        target.DeviceName = device.Name;
        target.LanSyncMeasurementValid = false;
        return result;
    }

    /// <summary>
    /// A null address becomes an empty string. Both addresses are then trimmed, normalised through
    /// DacAddressUtility.NormalizeIdentity and compared ordinally, ignoring case.
    /// </summary>
    private static bool DeviceAddressesEqual(string? left, string? right)
    {
        string trimmedLeft = (left ?? string.Empty).Trim();
        string trimmedRight = (right ?? string.Empty).Trim();
        return string.Equals(DacAddressUtility.NormalizeIdentity(trimmedLeft), DacAddressUtility.NormalizeIdentity(trimmedRight), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// BeginInvoke places the update on the window's dispatcher, so the controls are changed on the
    /// UI thread whatever thread raised the event. Each update also refreshes the SynqRay panel,
    /// which starts another probe when SynqRay is enabled.
    /// </summary>
    private void Network_StatusUpdated(object? sender, IReadOnlyList<LaserNetworkStatus> statuses)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            RefreshSynqRayStatusUi();
            // Disabled lasers are left out, and the rest are ordered by LaserId so the line reads
            // in a stable order.
            LaserNetworkStatus[] activeStatuses = statuses
                .Where(status => status.State != LaserReachability.Disabled)
                .OrderBy(status => status.LaserId)
                .ToArray();
            if (activeStatuses.Length == 0)
            {
                LivePingText.Text = "Live-Ping: keine aktiven Netzwerk-DACs eingerichtet.";
                LivePingText.Foreground = (Brush)FindResource("MutedTextBrush");
                return;
            }

            // Each entry shows "L" with the LaserId, then the last IP segment, then either the
            // round-trip time in ms or "nicht erreichbar". The entries are separated by vertical
            // bars.
            LivePingText.Text = "Live-Ping: " + string.Join("   |   ", activeStatuses.Select(status =>
                status.State == LaserReachability.Reachable
                    ? $"L{status.LaserId} {status.LastIpSegment}: {status.RoundtripMilliseconds} ms"
                    : $"L{status.LaserId} {status.LastIpSegment}: nicht erreichbar"));
            // The text is green only when every listed laser is reachable. A single unreachable
            // laser turns it gold.
            LivePingText.Foreground = activeStatuses.All(status => status.State == LaserReachability.Reachable)
                ? Brushes.LightGreen : Brushes.Gold;
        }));
    }

    /// <summary>
    /// Binds the latest snapshots to the grid and summarises them. When SynqRay is disabled, the
    /// method returns before counting and before probing. Recovering counts as a warning.
    /// </summary>
    private void RefreshSynqRayStatusUi()
    {
        IReadOnlyList<SynqRayDeviceSnapshot> snapshots = _hardware.GetSynqRaySnapshots(_settings);
        SynqRayStatusGrid.ItemsSource = snapshots;

        if (!_settings.SynqRayNetworkEnabled)
        {
            SynqRaySummaryText.Text = $"SynqRay deaktiviert · {snapshots.Count} zugewiesene Ausgänge arbeiten ohne gemeinsame Freigabezeit.";
            SynqRaySummaryText.Foreground = (Brush)FindResource("MutedTextBrush");
            return;
        }

        int stable = snapshots.Count(snapshot => snapshot.State == SynqRayDeviceState.Stable);
        int warning = snapshots.Count(snapshot => snapshot.State is SynqRayDeviceState.Warning or SynqRayDeviceState.Recovering);
        int fault = snapshots.Count(snapshot => snapshot.State == SynqRayDeviceState.Fault);
        int recommended = _hardware.GetSynqRayRecommendedLeadMilliseconds(_settings);
        SynqRaySummaryText.Text = $"SynqRay aktiv · {snapshots.Count} Ausgänge · stabil {stable} · Warnungen {warning} · Fehler {fault} · gemeinsamer Vorlauf {recommended} ms";
        // The colour follows the worst state. For example, 1 fault with 2 warnings gives
        // OrangeRed, 0 faults with 1 warning gives Gold, and otherwise the text is green.
        SynqRaySummaryText.Foreground = fault > 0 ? Brushes.OrangeRed : warning > 0 ? Brushes.Gold : Brushes.LightGreen;
        // The returned task is not awaited, so the grid keeps the snapshots taken before this
        // probe.
        _hardware.ProbeSynqRayNowAsync();
    }

    /// <summary>
    /// While a show is playing, the window refuses to open. Otherwise the test output and any LAN
    /// measurement are stopped first, because the message says SynqRay Vision takes over the output
    /// exclusively. Both lists are refreshed after the modal window closes, since it received the
    /// same settings and hardware.
    /// </summary>
    private void OpenSynqRayVision_Click(object sender, RoutedEventArgs e)
    {
        if (_isShowPlaying())
        {
            MessageBox.Show(this,
                "Bitte dieses Optionsfenster schließen und die laufende Show im Player zuerst pausieren oder stoppen. Danach kann SynqRay Vision den exklusiven Messausgang sicher übernehmen.",
                "CALDEVIK SynqRay Vision",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (_testEnabled) StopTestOutput();
        // This only requests cancellation. The measurement handler's own finally block clears its
        // state when its await returns.
        CancelLanSynchronizationMeasurement();
        var window = new SynqRayVisionWindow(_settings, _settingsService, _hardware)
        {
            Owner = this
        };
        window.ShowDialog();
        _viewModel.RefreshLanSynchronizationLasers();
        RefreshSynqRayStatusUi();
    }

    private void Pattern_Click(object sender, RoutedEventArgs e)
    {
        // The button's string Tag is parsed without regard to case. A tag that names no
        // CalibrationPattern is ignored.
        if (sender is Button { Tag: string tag } && Enum.TryParse(tag, true, out CalibrationPattern pattern))
        {
            _pattern = pattern;
            // The new pattern goes out at once only during the keystone test. During a safety test
            // it is only stored, and the output stays on the contour.
            if (_testEnabled && !_safetyTest) RefreshCalibrationOutput();
        }
    }

    /// <summary>
    /// A second click stops the keystone test. If the safety test is running instead,
    /// StartTestOutput(false) switches to keystone without ending the calibration.
    /// </summary>
    private void ToggleKeystoneTest_Click(object sender, RoutedEventArgs e)
    {
        if (_testEnabled && !_safetyTest)
        {
            StopTestOutput();
            return;
        }

        StartTestOutput(false);
    }

    /// <summary>
    /// Mirrors the keystone toggle, with one difference: it forces the SafetyContour pattern before
    /// starting.
    /// </summary>
    private void ToggleSafetyTest_Click(object sender, RoutedEventArgs e)
    {
        if (_testEnabled && _safetyTest)
        {
            StopTestOutput();
            return;
        }

        _pattern = CalibrationPattern.SafetyContour;
        StartTestOutput(true);
    }

    /// <summary>
    /// An async void method called from click handlers. BeginCalibration is called only when no
    /// test is running, so switching between the keystone and safety tests keeps one calibration
    /// session open. The first frame is sent immediately rather than after the first 100 ms tick.
    /// </summary>
    private async void StartTestOutput(bool safety)
    {
        LaserOutputConfig? resolvedLaser = await ResolveReachableTestLaserAsync(showDialogOnFailure: true);
        // A dialog closed during the device scan starts no test output: its teardown already ran.
        if (resolvedLaser is null || _closed) return;
        if (!resolvedLaser.Active || string.IsNullOrWhiteSpace(resolvedLaser.Address))
        {
            MessageBox.Show(this, "Bitte einen aktiven Laser mit gültiger DAC-Adresse auswählen. Die Auswahl ist jetzt direkt im Trapez- und im Safety-Reiter möglich.", "CALDEVIK-MiniPlayer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A safety test needs a selected zone whose Visible is true. A null zone fails this
        // pattern too.
        if (safety && (_viewModel.SelectedSafetyZone is not { Visible: true }))
        {
            MessageBox.Show(this, "Bitte zuerst eine aktive Safety-Zone auswählen.", "CALDEVIK-MiniPlayer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!_testEnabled) _hardware.BeginCalibration();
        _testEnabled = true;
        _safetyTest = safety;
        _calibrationTimer.Start();
        UpdateTestButtons();
        RefreshCalibrationOutput();
    }

    /// <summary>
    /// Save_Click, Cancel_Click and the measurement handlers also call this when no test is
    /// running. It then only stops the timer and resets the texts, because EndCalibration is
    /// guarded by IsCalibrationActive.
    /// </summary>
    private void StopTestOutput()
    {
        _testEnabled = false;
        _calibrationTimer.Stop();
        if (_hardware.IsCalibrationActive) _hardware.EndCalibration();
        CalibrationStatusText.Text = "Testausgabe aus · eine laufende Show wird automatisch fortgesetzt";
        CalibrationStatusText.Foreground = (Brush)FindResource("MutedTextBrush");
        UpdateTestButtons();
    }

    /// <summary>
    /// Sends the selected laser's position in _settings.Lasers as the output index. The safety test
    /// uses SafetyContour and the zone's Index, or 0 when no zone is selected. The keystone test
    /// uses _pattern and zone 0.
    /// </summary>
    private void RefreshCalibrationOutput()
    {
        if (!_testEnabled || _viewModel.SelectedLaser is not { } selected) return;
        int index = _settings.Lasers.IndexOf(selected);
        // IndexOf returns -1 when the selected object is not in _settings.Lasers. In that case
        // nothing is sent and the status line reports it.
        if (index < 0)
        {
            CalibrationStatusText.Text = "Der ausgewählte Laser gehört nicht mehr zur aktuellen Ausgangsliste.";
            CalibrationStatusText.Foreground = Brushes.OrangeRed;
            return;
        }

        SafetyZoneConfig? zone = _viewModel.SelectedSafetyZone;
        _hardware.SubmitCalibration(
            _settings,
            new CalibrationOutputRequest(
                index,
                _safetyTest ? CalibrationPattern.SafetyContour : _pattern,
                false,
                1.0,
                _safetyTest ? zone?.Index ?? 0 : 0));
    }

    private void UpdateTestButtons()
    {
        KeystoneTestButton.Content = _testEnabled && !_safetyTest ? "Testbild ausschalten" : "Testbild am ausgewählten Laser einschalten";
        SafetyTestButton.Content = _testEnabled && _safetyTest ? "Safety-Kontur ausschalten" : "Ausgewählte Safety-Zone am Laser einschalten";
    }

    /// <summary>
    /// Runs on the dispatcher like the network handler. The colour priority is error, then active,
    /// then muted. The calibration line mirrors the status only while a test is running.
    /// </summary>
    private void Hardware_StatusChanged(object? sender, HardwareOutputStatus status)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            HardwareStatusText.Text = status.Message;
            HardwareStatusText.Foreground = status.IsError
                ? Brushes.OrangeRed
                : status.Active ? Brushes.LightGreen : (Brush)FindResource("MutedTextBrush");

            if (_testEnabled)
            {
                CalibrationStatusText.Text = status.Message;
                CalibrationStatusText.Foreground = status.IsError ? Brushes.OrangeRed : Brushes.LightGreen;
            }
        }));
    }

    /// <summary>
    /// A second click while a measurement runs cancels it. Otherwise the test output is stopped,
    /// connected addresses are scanned, then measured and applied. The Progress instance is created
    /// on the UI thread, so its callbacks update the controls on that thread.
    /// </summary>
    private async void MeasureLanSynchronization_Click(object sender, RoutedEventArgs e)
    {
        if (_lanSynchronizationCts is not null)
        {
            _lanSynchronizationCts.Cancel();
            LanSyncStatusText.Text = "Laufzeitmessung wird abgebrochen …";
            LanSyncStatusText.Foreground = Brushes.Orange;
            return;
        }

        if (_testEnabled) StopTestOutput();
        var session = new CancellationTokenSource();
        _lanSynchronizationCts = session;
        LanSyncMeasureButton.Content = "Messung abbrechen";
        LanSyncProgressBar.Value = 0;
        LanSyncStatusText.Text = "Angeschlossene DACs werden ermittelt …";
        LanSyncStatusText.Foreground = Brushes.LightBlue;
        LanSyncResultText.Text = "Mehrere Ping-Messungen pro DAC werden vorbereitet.";

        try
        {
            IReadOnlyList<string> connected = await _hardware.ScanConnectedOutputAddressesAsync(session.Token);
            // An empty scan result is thrown, so it goes through the generic failure branch and
            // shows this message in the result text.
            if (connected.Count == 0) throw new InvalidOperationException("Es wurde kein aktuell angeschlossener DAC gefunden.");

            var progress = new Progress<LanSynchronizationProgress>(update =>
            {
                // The progress value is a percentage, for example 3 of 12 completed gives 25. A
                // Total of 0 or less shows 0 instead of dividing by zero.
                LanSyncProgressBar.Value = update.Total <= 0 ? 0 : update.Completed * 100.0 / update.Total;
                LanSyncStatusText.Text = update.Message;
            });
            LanSynchronizationMeasurementResult result = await _lanSynchronization.MeasureAsync(_settings, connected, progress, session.Token);
            // The results are applied before the view model is refreshed and the lead is queried,
            // so both read the new values.
            LanSynchronizationService.ApplyMeasurements(result);
            _viewModel.RefreshLanSynchronizationLasers();
            LanSyncProgressBar.Value = 100;

            int recommended = _hardware.GetSynqRayRecommendedLeadMilliseconds(_settings);
            // The status reads, for example, "4/5 DACs gemessen" followed by the current lead. It
            // turns gold when any measurement failed.
            LanSyncStatusText.Text = $"{result.SuccessfulMeasurements}/{result.ConfiguredConnectedOutputs} DACs gemessen · " +
                                     $"SynqRay-Vorlauf derzeit {recommended} ms";
            LanSyncStatusText.Foreground = result.FailedMeasurements == 0 ? Brushes.LightGreen : Brushes.Gold;
            LanSyncResultText.Text = result.Messages.Count == 0
                ? "Keine passenden aktiven Laserprofile zu den gefundenen DACs vorhanden."
                : string.Join(Environment.NewLine, result.Messages);
        }
        catch (OperationCanceledException)
        {
            LanSyncStatusText.Text = "LAN-Laufzeitmessung abgebrochen.";
            LanSyncStatusText.Foreground = (Brush)FindResource("MutedTextBrush");
            LanSyncResultText.Text = "Messung abgebrochen.";
        }
        catch (Exception ex)
        {
            LanSyncStatusText.Text = "LAN-Laufzeitmessung fehlgeschlagen.";
            LanSyncStatusText.Foreground = Brushes.OrangeRed;
            LanSyncResultText.Text = ex.Message;
        }
        finally
        {
            // The field is cleared only if it still refers to this session, and the session is
            // disposed in every case.
            if (ReferenceEquals(_lanSynchronizationCts, session)) _lanSynchronizationCts = null;
            session.Dispose();
            LanSyncMeasureButton.Content = "Netzwerk-Grundprofile messen";
            RefreshSynqRayStatusUi();
        }
    }

    /// <summary>
    /// This only requests cancellation. The running handler's finally block clears the field and
    /// disposes the source.
    /// </summary>
    private void CancelLanSynchronizationMeasurement()
    {
        try { _lanSynchronizationCts?.Cancel(); }
        catch { /* Bereits freigegebene Messung erfordert keine weitere Aktion. */ }
    }

    /// <summary>
    /// Uses the same session and cancel-toggle scheme as the LAN measurement. The simulation
    /// parameters are read from settings at the moment of the click.
    /// </summary>
    private async void NetworkSimulation_Click(object sender, RoutedEventArgs e)
    {
        if (_networkSimulationCts is not null)
        {
            _networkSimulationCts.Cancel();
            NetworkSimulationStatusText.Text = "Netzwerksimulation wird abgebrochen …";
            NetworkSimulationStatusText.Foreground = Brushes.Orange;
            return;
        }

        if (_testEnabled) StopTestOutput();
        var session = new CancellationTokenSource();
        _networkSimulationCts = session;
        NetworkSimulationButton.Content = "Simulation abbrechen";
        NetworkSimulationProgressBar.Value = 0;
        NetworkSimulationResultText.Text = "Realistische Dauerlast und separater Extremstoß werden vorbereitet …";
        NetworkSimulationStatusText.Text = "Angeschlossene Laserprofile werden ermittelt …";
        NetworkSimulationStatusText.Foreground = Brushes.LightBlue;

        try
        {
            IReadOnlyList<string> connected;
            // A cancelled scan is rethrown so it reaches the outer cancellation branch. Any other
            // scan error runs the simulation with no connected addresses.
            try { connected = await _hardware.ScanConnectedOutputAddressesAsync(session.Token); }
            catch (OperationCanceledException) { throw; }
            catch { connected = Array.Empty<string>(); }

            var options = new NetworkSimulationOptions(
                _settings.NetworkSimulationLaserCount,
                _settings.NetworkSimulationDurationSeconds,
                _settings.NetworkSimulationLinkMbps,
                _settings.NetworkSimulationLatencyMs,
                _settings.NetworkSimulationJitterMs,
                _settings.NetworkSimulationPacketLossPercent);
            IProgress<NetworkSimulationProgress> progress = new Progress<NetworkSimulationProgress>(update =>
            {
                NetworkSimulationProgressBar.Value = update.Percent;
                NetworkSimulationStatusText.Text = update.Message;
            });
            NetworkSimulationResult result = await _networkSimulation.RunAsync(_settings, connected, options, progress, session.Token);
            NetworkSimulationProgressBar.Value = 100;
            NetworkSimulationResultText.Text = result.BuildReport();
            NetworkSimulationStatusText.Text = $"Simulation abgeschlossen · Schätzung: etwa {result.EstimatedCapacity} Laser mit Reserve";
            // Stable maps to green and Tight to gold. Any other verdict maps to OrangeRed, and the
            // result text uses the same mapping.
            NetworkSimulationStatusText.Foreground = result.Verdict switch
            {
                NetworkSimulationVerdict.Stable => Brushes.LightGreen,
                NetworkSimulationVerdict.Tight => Brushes.Gold,
                _ => Brushes.OrangeRed
            };
            NetworkSimulationResultText.Foreground = result.Verdict switch
            {
                NetworkSimulationVerdict.Stable => Brushes.LightGreen,
                NetworkSimulationVerdict.Tight => Brushes.Gold,
                _ => Brushes.OrangeRed
            };
        }
        catch (OperationCanceledException)
        {
            NetworkSimulationStatusText.Text = "Netzwerksimulation abgebrochen – keine reale DAC-Ausgabe wurde verwendet.";
            NetworkSimulationStatusText.Foreground = (Brush)FindResource("MutedTextBrush");
            NetworkSimulationResultText.Text = "Test abgebrochen.";
            NetworkSimulationResultText.Foreground = Brushes.White;
        }
        catch (Exception ex)
        {
            NetworkSimulationStatusText.Text = "Netzwerksimulation fehlgeschlagen.";
            NetworkSimulationStatusText.Foreground = Brushes.OrangeRed;
            NetworkSimulationResultText.Text = ex.Message;
            NetworkSimulationResultText.Foreground = Brushes.OrangeRed;
        }
        finally
        {
            if (ReferenceEquals(_networkSimulationCts, session)) _networkSimulationCts = null;
            session.Dispose();
            NetworkSimulationButton.Content = "Netzwerksimulation starten";
        }
    }

    private void CancelNetworkSimulation()
    {
        try { _networkSimulationCts?.Cancel(); }
        catch { /* Abbruch nach bereits erfolgtem Dispose erfordert keine Aktion. */ }
    }

    /// <summary>
    /// Cancels both operations and stops the test before saving. EnsureLaserSlots(50) runs before
    /// Save. Setting DialogResult closes a window opened with ShowDialog, which triggers the Closed
    /// teardown. If saving fails, the window stays open with these activities already stopped.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CancelNetworkSimulation();
            CancelLanSynchronizationMeasurement();
            StopTestOutput();
            _settings.EnsureLaserSlots(50);
            _settingsService.Save(_settings);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Die Einstellungen konnten nicht gespeichert werden:\n\n" + ex.Message,
                "CALDEVIK-MiniPlayer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ImportPreset_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "CALDEVIK-Ausgabepreset importieren",
            Filter = "CALDEVIK Preset (*.json)|*.json|Alle Dateien (*.*)|*.*",
            CheckFileExists = true,
        };
        // Anything other than true, whether a cancelled dialog or null, leaves the settings
        // untouched.
        if (dialog.ShowDialog(this) != true) return;

        var importer = new CaldevikPresetImportService();
        // On success, TryImport writes into the shared _settings. On failure, its message is
        // shown.
        if (!importer.TryImport(dialog.FileName, _settings, out string message))
        {
            MessageBox.Show(this, "Das CALDEVIK-Preset konnte nicht importiert werden:\n\n" + message,
                "CALDEVIK-MiniPlayer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A new view model and DataContext make the bindings re-read the imported values. The LAN
        // list and the SynqRay panel are refreshed for the same reason.
        _viewModel = new(_settings);
        DataContext = _viewModel;
        _viewModel.RefreshLanSynchronizationLasers();
        ImportStatusText.Text = "Ausgänge, Safety-Zonen, 8°-Limit, SSP, Trapez-, Farb- und SynqRay-Werte wurden übernommen.";
        ImportStatusText.Foreground = Brushes.LightGreen;
        RefreshSynqRayStatusUi();

        // If a test is running, the next frame is sent immediately instead of waiting for the
        // timer.
        if (_testEnabled)
            RefreshCalibrationOutput();
    }

    /// <summary>
    /// Stops the same activities as Save_Click but saves nothing. Edits already written to the
    /// shared _settings object are not reverted here.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CancelNetworkSimulation();
        CancelLanSynchronizationMeasurement();
        StopTestOutput();
        DialogResult = false;
    }
}
