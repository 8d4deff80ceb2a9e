/*
 * Runs a show player window that loads a show file, plays it against its audio, draws a per-laser
 * preview and streams frames to laser hardware. Loading a show stops output first. It then hands
 * the show to the asset resolver, preview composer, playback coordinator and timeline, and
 * restarts network monitoring for the show's laser count. Two dispatcher timers split the work:
 * the render-priority timer moves the timeline and redraws the preview, and the send-priority
 * timer submits hardware frames only while playing, not blacked out and not calibrating. The one
 * settings object is mutated in place here and by the options dialog, and is saved either at once
 * or through a debounce timer.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using LorriVel.Hardware;
using LorriVel.Models;
using LorriVel.Services;
using LorriVel.Services.SynqRay;

namespace LorriVel;

public partial class MainWindow : Window
{
    private readonly AlssShowLoader _loader = new();
    private readonly SettingsService _settingsService = new();
    private readonly ShowAssetResolver _assetResolver = new();
    private readonly FigureCacheService _figureCache = new();
    /// <summary>
    /// Built in the constructor because it needs the asset resolver and figure cache; both the
    /// preview and the hardware frames come from its Compose call.
    /// </summary>
    private readonly PreviewComposer _previewComposer;
    private readonly PlaybackCoordinator _playback = new();
    private readonly NetworkMonitorService _network = new();
    /// <summary>
    /// Built in the constructor around the shared frame composer, so the eight-degree resets done
    /// on that composer here affect what this service sends.
    /// </summary>
    private readonly LaserHardwareOutputService _hardware;
    private readonly HardwareFrameComposer _hardwareComposer = new();
    private readonly DispatcherTimer _uiTimer = new(DispatcherPriority.Render);
    /// <summary>
    /// Send is the highest dispatcher priority, so hardware frame ticks run ahead of render and
    /// input work queued on the UI thread.
    /// </summary>
    private readonly DispatcherTimer _outputTimer = new(DispatcherPriority.Send);
    /// <summary>
    /// Debounce for settings writes: each restart pushes the save 350 ms past the most recent
    /// change.
    /// </summary>
    private readonly DispatcherTimer _settingsSaveTimer = new(DispatcherPriority.Background)
    { Interval = TimeSpan.FromMilliseconds(350) };

    /// <summary>
    /// Assigned once in the constructor and afterwards only mutated; the same instance is passed to
    /// the options dialog and the network monitor.
    /// </summary>
    private MiniPlayerSettings _settings;
    private AlssShowData? _show;
    /// <summary>
    /// Held operator blackout; while true, no frames are sent and the preview is drawn empty. Play,
    /// Stop, a show load or a second press clears it.
    /// </summary>
    private bool _blackout;
    /// <summary>
    /// Set while code writes the checkbox itself, so its change handler ignores those writes
    /// instead of saving or resetting state.
    /// </summary>
    private bool _updatingEightDegreeCheckBox;
    private bool _updatingGlobalZoomControl;
    /// <summary>
    /// Starts as an empty array so preview snapshots never carry null before the first network
    /// report.
    /// </summary>
    private IReadOnlyList<LaserNetworkStatus> _networkStatuses = Array.Empty<LaserNetworkStatus>();
    /// <summary>
    /// TickCount64 of the last SynqRay status refresh, used to allow at most one unforced refresh
    /// per 500 ms.
    /// </summary>
    private long _lastSynqRayStatusUpdateMilliseconds;

    public MainWindow()
    {
        InitializeComponent();
        // Settings must be loaded before ConfigureTimers reads the frame rates and before the
        // controls are synced from them.
        _settings = _settingsService.Load();
        _previewComposer = new PreviewComposer(_assetResolver, _figureCache);
        _hardware = new LaserHardwareOutputService(_hardwareComposer);
        _hardware.StatusChanged += Hardware_StatusChanged;
        // StateChanged may be raised off the UI thread, so the button update is queued on the
        // dispatcher.
        _playback.StateChanged += (_, _) => Dispatcher.BeginInvoke(UpdateTransportUi);
        MiniTimeline.SeekRequested += (_, seconds) => _playback.Seek(seconds);
        _network.StatusUpdated += Network_StatusUpdated;
        _network.LoadUpdated += Network_LoadUpdated;
        _uiTimer.Tick += UiTimer_Tick;
        _outputTimer.Tick += OutputTimer_Tick;
        _settingsSaveTimer.Tick += SettingsSaveTimer_Tick;
        // Both timers start here, so the preview and the SynqRay status refresh even before a show
        // is loaded.
        ConfigureTimers();
        UpdateEightDegreeCheckBox();
        UpdateGlobalZoomControls();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The first argument after the executable that has a supported extension and exists is
        // used. Only when none qualifies does the last show reopen, and only if AutoOpenLastShow
        // is set.
        var path = Environment.GetCommandLineArgs().Skip(1)
            .FirstOrDefault(path => IsSupportedShowFile(path) && File.Exists(path));
        if (!string.IsNullOrWhiteSpace(path))
        {
            await LoadShowAsync(path);
        }
        else if (_settings.AutoOpenLastShow && File.Exists(_settings.LastShowFile))
        {
            await LoadShowAsync(_settings.LastShowFile);
        }

        // No show means nothing qualified or the load failed; monitoring still starts, with one
        // laser.
        if (_show is null)
        {
            _settings.EnsureLaserSlots(50);
            _network.Start(_settings, 1);
        }
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _uiTimer.Stop();
        _outputTimer.Stop();
        _settingsSaveTimer.Stop();
        // Blackout comes before the services that feed the lasers are disposed. Save errors are
        // swallowed so closing cannot be blocked.
        _hardware.EmergencyBlackout("Player wird beendet");
        _network.Dispose();
        _playback.Dispose();
        _assetResolver.Dispose();
        _hardware.Dispose();
        try { _settingsService.Save(_settings); } catch { }
    }

    private void ConfigureTimers()
    {
        // Example: PreviewFps 60 clamps to 30, giving 33.3 ms; HardwareFrameRate 5 clamps to 10,
        // giving 100 ms.
        _uiTimer.Interval = TimeSpan.FromMilliseconds(1000d / Math.Clamp(_settings.PreviewFps, 5, 30));
        _outputTimer.Interval = TimeSpan.FromMilliseconds(1000d / Math.Clamp(_settings.HardwareFrameRate, 10, 60));
        // This also runs after the options dialog; there only the intervals change, and Start is
        // skipped for timers already running.
        if (!_uiTimer.IsEnabled) _uiTimer.Start();
        if (!_outputTimer.IsEnabled) _outputTimer.Start();
    }

    private async void OpenShow_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "AutoLaserStudio-Show öffnen",
            Filter = "AutoLaserStudio Shows (*.alss;*.alsu)|*.alss;*.alsu|ALSS-Wiedergabeshow (*.alss)|*.alss|ALSU-Ultimate-Projekt (*.alsu)|*.alsu",
            DefaultExt = ".alss",
            Multiselect = false,
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool, so only an explicit true loads the file.
        if (dialog.ShowDialog(this) == true) await LoadShowAsync(dialog.FileName);
    }

    private async Task LoadShowAsync(string path)
    {
        try
        {
            // Output is blacked out and playback stopped before the file is read, so nothing from
            // the old show runs during the load. The window is disabled to block input across the
            // await.
            _hardware.EmergencyBlackout("Showwechsel – Ausgabe gestoppt");
            _playback.Stop();
            IsEnabled = false;
            ShowNameText.Text = "Show wird geladen …";
            var show = await _loader.LoadAsync(path);
            // _show is replaced only after LoadAsync succeeds; a throw before this point leaves
            // the old show stopped, and the catch then drops it.
            _show = show;
            _assetResolver.SetShow(show);
            _previewComposer.SetShow(show);
            // Eight-degree state built for the previous show's frames must not carry over.
            _hardwareComposer.ResetEightDegreeState();
            // A null audio path still loads playback; the info line then reports the missing
            // audio.
            var audioPath = _assetResolver.ResolveAudio(show);
            _playback.Load(show, audioPath);
            MiniTimeline.SetShow(show);
            ShowNameText.Text = show.DisplayName;
            var formatText = show.SourceFormat == AlssSourceFormat.UltimateProject ? "ALSU Ultimate" : "ALSS";
            // Example: 125 s, 4 lasers and 1234 events give "ALSS · 2:05 · 4 Laser · 1,234
            // Elemente", with the thousands separator following the current culture.
            ShowInfoText.Text = $"{formatText} · {FormatTime(show.Timeline.DurationSeconds)} · {show.EffectiveLaserCount} Laser · {show.Timeline.Events.Count:N0} Elemente" + (audioPath is null ? " · Audio nicht gefunden" : string.Empty);
            UpdateLicenseWarning(show);
            _settings.LastShowFile = show.FilePath;
            _settings.EnsureLaserSlots(50);
            _settingsService.Save(_settings);
            UpdateEightDegreeCheckBox();
            UpdateGlobalZoomControls();
            // Monitoring restarts for the new laser count; hardware output stays off until Play.
            _network.Start(_settings, show.EffectiveLaserCount);
            _blackout = false;
            OutputStatusText.Text = "Show bereit · Hardwareausgabe gestoppt";
            OutputStatusText.Foreground = (Brush)FindResource("MutedTextBrush");
            ComposePreview();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Die CALDEVIK-Show konnte nicht geöffnet werden:\n\n" + ex.Message,
                "CALDEVIK-MiniPlayer", MessageBoxButton.OK, MessageBoxImage.Error);
            // The old or half-applied show was already stopped; it is dropped so it cannot be played.
            _show = null;
            ShowNameText.Text = "Keine Show geladen";
        }
        finally { IsEnabled = true; }
    }

    private static bool IsSupportedShowFile(string? path)
    {
        // A null path becomes an empty string, so null or extensionless paths give an empty
        // extension and false. The comparison ignores case, so ".ALSU" passes.
        var extension = Path.GetExtension(path ?? string.Empty);
        return extension.Equals(".alss", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".alsu", StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateLicenseWarning(AlssShowData show)
    {
        if (show.HasLicensedCreation)
        {
            LicenseWarningBorder.Visibility = Visibility.Collapsed;
            return;
        }
        // The trial text is chosen when either the trial flag is set or the creation license mode
        // is "Trial" in any casing; otherwise the generic unconfirmed-license text is shown.
        LicenseWarningText.Text = show.Protection.CreatedDuringTrial ||
                                  string.Equals(show.Protection.CreationLicenseMode, "Trial", StringComparison.OrdinalIgnoreCase)
            ? "Diese Show wurde mit einer nicht lizenzierten beziehungsweise Testversion von AutoLaserStudio erstellt. Wurde CALDEVIK inzwischen lizenziert, öffnen Sie die Show dort erneut und speichern Sie sie noch einmal."
            : "Der Lizenzstatus dieser Show konnte nicht bestätigt werden. Bitte öffnen und speichern Sie die Show mit einer aktuellen lizenzierten CALDEVIK-Version erneut.";
        LicenseWarningBorder.Visibility = Visibility.Visible;
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_show is null) return;
        if (_playback.IsPlaying)
        {
            _playback.Pause();
            // Pausing keeps the position but switches show output off.
            _hardware.SetShowOutputEnabled(false);
        }
        else
        {
            // The order matters: clear the blackout, reset eight-degree state, enable output,
            // start playback, then send one frame at once instead of waiting for the next output
            // tick.
            _blackout = false;
            _hardwareComposer.ResetEightDegreeState();
            _hardware.SetShowOutputEnabled(true);
            _playback.Play();
            SendCurrentHardwareFrame();
        }
        ComposePreview();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Works with no show loaded as well; it also clears any held blackout.
        _playback.Stop();
        _hardware.SetShowOutputEnabled(false);
        _hardwareComposer.ResetEightDegreeState();
        _blackout = false;
        ComposePreview();
    }

    private void Blackout_Click(object sender, RoutedEventArgs e)
    {
        // Releasing the blackout resumes output only while playing; when paused, output stays off
        // until Play.
        _blackout = !_blackout;
        if (_blackout)
        {
            _hardware.EmergencyBlackout("BLACKOUT AKTIV");
        }
        else if (_playback.IsPlaying)
        {
            _hardware.SetShowOutputEnabled(true);
            SendCurrentHardwareFrame();
        }
        OutputStatusText.Text = _blackout ? "BLACKOUT AKTIV" :
            _playback.IsPlaying ? "Hardwareausgabe aktiv" : "Hardwareausgabe gestoppt";
        OutputStatusText.Foreground = _blackout ? Brushes.Red : (Brush)FindResource("MutedTextBrush");
        ComposePreview();
    }

    private void Options_Click(object sender, RoutedEventArgs e)
    {
        var wasPlaying = _playback.IsPlaying;
        // The dialog gets a callback so it can ask whether playback is running at any moment, not
        // just when it opens.
        var dialog = new OptionsWindow(_settings, _settingsService, _hardware, _network, () => _playback.IsPlaying)
        {
            Owner = this
        };
        var result = dialog.ShowDialog();
        // Whatever the dialog result, everything derived from settings is refreshed, because the
        // shared settings object may have been changed in place.
        ConfigureTimers();
        _hardwareComposer.ResetEightDegreeState();
        _network.Start(_settings, _show?.EffectiveLaserCount ?? 1);
        ComposePreview();
        UpdateEightDegreeCheckBox();
        UpdateGlobalZoomControls();

        // Output is re-enabled only if playback ran both before and after the dialog with no
        // blackout; otherwise only the status text changes.
        if (wasPlaying && _playback.IsPlaying && !_blackout)
        {
            _hardware.SetShowOutputEnabled(true);
            SendCurrentHardwareFrame();
            OutputStatusText.Text = result == true
                ? "Optionen gespeichert · Showausgabe läuft weiter"
                : "Optionen geschlossen · Showausgabe läuft weiter";
            OutputStatusText.Foreground = Brushes.LightGreen;
            return;
        }

        OutputStatusText.Text = "Optionen geschlossen · Hardwareausgabe gestoppt";
        OutputStatusText.Foreground = (Brush)FindResource("MutedTextBrush");
    }

    private void UpdateEightDegreeCheckBox()
    {
        if (EightDegreeLimitCheckBox is null) return;
        var activeLasers = _settings.Lasers.Where(laser => laser.Active).ToList();
        _updatingEightDegreeCheckBox = true;
        try
        {
            EightDegreeLimitCheckBox.IsEnabled = activeLasers.Count > 0;
            // Checked only if every active laser has the limit on; for example, 3 active lasers
            // with 2 limited show unchecked.
            EightDegreeLimitCheckBox.IsChecked = activeLasers.Count > 0 &&
                                                 activeLasers.All(laser => laser.ScanAngleLimit8Degrees);
            EightDegreeLimitCheckBox.ToolTip = activeLasers.Count == 0
                ? "Kein aktiver Laserausgang eingerichtet."
                : $"8°-Begrenzung für alle {activeLasers.Count} aktiven Laserausgänge gemeinsam ein- oder ausschalten.";
        }
        finally
        {
            _updatingEightDegreeCheckBox = false;
        }
    }

    private void EightDegreeLimitCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events raised while the XAML loads arrive before _settings is assigned in the
        // constructor, hence the null check.
        if (_updatingEightDegreeCheckBox || _settings is null) return;
        var activeLasers = _settings.Lasers.Where(laser => laser.Active).ToList();
        // With no active lasers, the box is put back to its disabled state and nothing is saved.
        if (activeLasers.Count == 0)
        {
            UpdateEightDegreeCheckBox();
            return;
        }

        var enabled = EightDegreeLimitCheckBox.IsChecked == true;
        foreach (var laser in activeLasers)
        {
            laser.ScanAngleLimit8Degrees = enabled;
        }

        _hardwareComposer.ResetEightDegreeState();
        // Saved immediately rather than debounced; save errors are ignored so the toggle still
        // takes effect in memory.
        try { _settingsService.Save(_settings); } catch { }

        // Resending now carries the new limit to hardware without waiting for the output tick;
        // this is skipped during calibration.
        if (_show is not null && _playback.IsPlaying && !_blackout && !_hardware.IsCalibrationActive)
        {
            SendCurrentHardwareFrame();
        }

        OutputStatusText.Text = enabled
            ? $"8°-Begrenzung für {activeLasers.Count} aktive Laser eingeschaltet"
            : $"WARNUNG: 8°-Begrenzung für {activeLasers.Count} aktive Laser ausgeschaltet";
        OutputStatusText.Foreground = enabled ? Brushes.LightGreen : Brushes.Gold;
    }

    private void UpdateGlobalZoomControls()
    {
        // ValueChanged can fire while the XAML loads, before these controls or the settings exist.
        if (GlobalZoomSlider is null || GlobalZoomValueText is null || _settings is null) return;
        _updatingGlobalZoomControl = true;
        try
        {
            // Only the display is clamped here, not the stored setting; a stored 0 shows as 15 on
            // the slider and "15 %".
            var zoom = Math.Clamp(_settings.GlobalZoomPercent, 15d, 100d);
            GlobalZoomSlider.Value = zoom;
            GlobalZoomValueText.Text = $"{zoom:0} %";
        }
        finally
        {
            _updatingGlobalZoomControl = false;
        }
    }

    private void GlobalZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingGlobalZoomControl || GlobalZoomValueText is null || _settings is null) return;
        // Slider drags raise many events, so the write goes through the debounce timer.
        var zoom = Math.Clamp(e.NewValue, 15d, 100d);
        _settings.GlobalZoomPercent = zoom;
        GlobalZoomValueText.Text = $"{zoom:0} %";
        _hardwareComposer.ResetEightDegreeState();
        ScheduleSettingsSave();
    }

    private void ScheduleSettingsSave()
    {
        // Stop then Start restarts the countdown; ten changes 100 ms apart produce a single save
        // 350 ms after the last one.
        _settingsSaveTimer.Stop();
        _settingsSaveTimer.Start();
    }

    private void SettingsSaveTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped first so each debounce results in one save, not a repeating one.
        _settingsSaveTimer.Stop();
        try { _settingsService.Save(_settings); } catch { }
    }

    private void UiTimer_Tick(object? sender, EventArgs e)
    {
        UpdateSynqRayStatusUi();
        if (_show is null) return;
        // End of show is detected with 10 ms tolerance: at a duration of 120 s, a position of
        // 119.995 s stops playback and output.
        if (_playback.IsPlaying && _playback.PositionSeconds >= _playback.DurationSeconds - 0.01)
        {
            _playback.Stop();
            _hardware.SetShowOutputEnabled(false);
        }
        MiniTimeline.SetPosition(_playback.PositionSeconds);
        ComposePreview();
    }

    private void OutputTimer_Tick(object? sender, EventArgs e)
    {
        // Frames go out only while a show is playing, not blacked out and not under calibration.
        if (_show is null || !_playback.IsPlaying || _blackout || _hardware.IsCalibrationActive) return;
        SendCurrentHardwareFrame();
    }

    private void SendCurrentHardwareFrame()
    {
        if (_show is null || _blackout) return;
        // The hardware target time is the playback position plus the configured output delay plus
        // the SynqRay lead. Example: 10 s + 0.05 s + 40 ms gives 10.09 s, clamped to the range 0
        // to the show duration.
        var leadSeconds = _hardware.GetSynqRayRecommendedLeadMilliseconds(_settings) / 1000d;
        var seconds = Math.Clamp(
            _playback.PositionSeconds + _settings.PlayOutputDelaySeconds + leadSeconds,
            0,
            _show.Timeline.DurationSeconds);
        // When the composer invokes this callback, work is queued on the dispatcher to redraw the
        // preview and, if still playing and not blacked out, to resend.
        var snapshot = _previewComposer.Compose(_show, seconds, () =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                ComposePreview();
                if (_playback.IsPlaying && !_blackout) SendCurrentHardwareFrame();
            });
        });
        _hardware.SubmitShow(snapshot, _settings);
    }

    private void ComposePreview()
    {
        // With no show or in blackout, the matrix gets a snapshot holding only the laser count and
        // network statuses, so no figures are drawn.
        if (_show is null || _blackout)
        {
            LaserMatrix.SetSnapshot(new LaserPreviewSnapshot
            {
                LaserCount = ResolveDisplayLaserCount(),
                NetworkStatuses = _networkStatuses
            });
            return;
        }
        // The preview uses the raw playback position, without the output delay or lead added for
        // hardware.
        var snapshot = _previewComposer.Compose(_show, _playback.PositionSeconds, () =>
            Dispatcher.BeginInvoke(ComposePreview));
        LaserMatrix.SetSnapshot(ExpandSnapshotForConfiguredOutputs(snapshot));
    }

    /// <summary>
    /// Maps the show's logical lasers onto configured outputs. CloneSourceId is 1-based and 0 means
    /// the output's own index, so output 5 with CloneSourceId 2 shows logical laser 1 (0-based).
    /// Outputs with no figures are left out of the map.
    /// </summary>
    private LaserPreviewSnapshot ExpandSnapshotForConfiguredOutputs(LaserPreviewSnapshot logical)
    {
        var displayCount = ResolveDisplayLaserCount();
        var figures = new Dictionary<int, IReadOnlyList<ActiveFigurePreview>>();

        for (var index = 0; index < displayCount; index++)
        {
            var output = _settings.Lasers[index];
            var sourceIndex = output.CloneSourceId > 0 ? output.CloneSourceId - 1 : index;
            if (logical.FiguresByLaser.TryGetValue(sourceIndex, out var outputFigures))
                figures[index] = outputFigures;
        }

        return new LaserPreviewSnapshot
        {
            LaserCount = displayCount,
            FiguresByLaser = figures,
            NetworkStatuses = _networkStatuses
        };
    }

    private int ResolveDisplayLaserCount()
    {
        var showLaserCount = _show?.EffectiveLaserCount ?? 1;
        // Yields index+1 for each active slot and 0 otherwise; DefaultIfEmpty keeps Max from
        // throwing on an empty laser list.
        var highestActiveSlot = _settings.Lasers
            .Select((laser, index) => laser.Active ? index + 1 : 0)
            .DefaultIfEmpty(0)
            .Max();
        // Example: a 4-laser show with slot 7 active gives 7; no show and no active slots give 1;
        // anything above 50 is capped.
        return Math.Clamp(Math.Max(showLaserCount, highestActiveSlot), 1, 50);
    }

    private void Hardware_StatusChanged(object? sender, HardwareOutputStatus status)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // During a blackout, non-error statuses are dropped so the blackout text stays
            // visible; errors still replace it.
            if (_blackout && !status.IsError) return;
            OutputStatusText.Text = status.Message;
            OutputStatusText.Foreground = status.IsError
                ? Brushes.OrangeRed
                : status.Active ? Brushes.LightGreen : (Brush)FindResource("MutedTextBrush");
        });
    }

    private void Network_StatusUpdated(object? sender, IReadOnlyList<LaserNetworkStatus> statuses)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _networkStatuses = statuses;
            _previewComposer.SetNetworkStatuses(statuses);
            UpdateSynqRayStatusUi(force: true);
            // Configured counts every output not Disabled. Average and maximum are taken only when
            // a reachable one exists, because Average and Max throw on an empty sequence.
            var configured = statuses.Count(status => status.State != LaserReachability.Disabled);
            var reachable = statuses.Where(status => status.State == LaserReachability.Reachable).ToArray();
            var reachableCount = reachable.Length;
            if (reachableCount > 0)
            {
                var average = reachable.Average(status => status.RoundtripMilliseconds);
                var maximum = reachable.Max(status => status.RoundtripMilliseconds);
                ReachabilityText.Text = $"Projektoren: {reachableCount}/{configured} erreichbar · Ping Ø {average:N1} ms · max. {maximum} ms";
            }
            else
            {
                ReachabilityText.Text = $"Projektoren: {reachableCount}/{configured} erreichbar";
            }
            // Redrawn so the matrix shows the new statuses.
            ComposePreview();
        });
    }

    private void UpdateSynqRayStatusUi(bool force = false)
    {
        var now = Environment.TickCount64;
        // Example: with the last refresh at 1000 ms, a tick at 1300 ms is skipped unless forced.
        if (!force && now - _lastSynqRayStatusUpdateMilliseconds < 500) return;
        _lastSynqRayStatusUpdateMilliseconds = now;

        var snapshots = _hardware.GetSynqRaySnapshots(_settings);
        if (!_settings.SynqRayNetworkEnabled)
        {
            SynqRayStatusText.Text = "SynqRay: deaktiviert";
            SynqRayStatusText.Foreground = (Brush)FindResource("MutedTextBrush");
            return;
        }

        var stable = snapshots.Count(snapshot => snapshot.State == SynqRayDeviceState.Stable);
        var warning = snapshots.Count(snapshot => snapshot.State is SynqRayDeviceState.Warning or SynqRayDeviceState.Recovering);
        var fault = snapshots.Count(snapshot => snapshot.State == SynqRayDeviceState.Fault);
        var lead = _hardware.GetSynqRayRecommendedLeadMilliseconds(_settings);
        SynqRayStatusText.Text = $"SynqRay: aktiv · {snapshots.Count} Ausgänge · stabil {stable} · Warnungen {warning} · Fehler {fault} · Vorlauf {lead} ms";
        // The worst state sets the color: any fault gives red, otherwise any warning or recovering
        // output gives gold.
        SynqRayStatusText.Foreground = fault > 0 ? Brushes.OrangeRed
            : warning > 0 ? Brushes.Gold
            : Brushes.LightGreen;
        // As in the options dialog: a probe already running is joined, and its results show on a later refresh.
        _hardware.ProbeSynqRayNowAsync();
    }

    private void Network_LoadUpdated(object? sender, NetworkLoadSnapshot load)
    {
        Dispatcher.BeginInvoke(() =>
        {
            var percent = load.UtilizationPercent;
            // The bar is capped at 100 while the text shows the real figure. Critical is tested
            // before warning, so with thresholds of 70 and 90, a load of 95 % shows red.
            NetworkLoadBar.Value = Math.Min(100, percent);
            NetworkLoadText.Text = $"Netzwerk: {load.BitsPerSecond / 1_000_000d:F1} Mbit/s · {percent:F1} %";
            if (percent >= _settings.NetworkCriticalPercent)
            {
                NetworkStatusBorder.BorderBrush = Brushes.Red;
                NetworkStatusBorder.BorderThickness = new Thickness(2);
                NetworkLoadText.Text += "  NETZWERK AN DER LEISTUNGSGRENZE";
                NetworkLoadText.Foreground = Brushes.Red;
            }
            else if (percent >= _settings.NetworkWarningPercent)
            {
                NetworkStatusBorder.BorderBrush = Brushes.Gold;
                NetworkStatusBorder.BorderThickness = new Thickness(2);
                NetworkLoadText.Text += "  Hohe Netzwerklast";
                NetworkLoadText.Foreground = Brushes.Gold;
            }
            else
            {
                // Below both thresholds, the border and text return to their normal look.
                NetworkStatusBorder.BorderBrush = (Brush)FindResource("PanelBorderBrush");
                NetworkStatusBorder.BorderThickness = new Thickness(1);
                NetworkLoadText.Foreground = Brushes.White;
            }
        });
    }

    private void UpdateTransportUi()
    {
        PlayPauseButton.Content = _playback.IsPlaying ? "⏸  Pause" : "▶  Play";
    }

    private static string FormatTime(double seconds)
    {
        // Negative values show as 0:00; 125 s gives "2:05" and 3725 s gives "1:02:05".
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }
}
