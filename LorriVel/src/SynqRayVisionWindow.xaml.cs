/*
 * Lets the user pick a camera and capture mode, streams camera frames into an analyzer while
 * showing a throttled live preview, and measures each active laser's optical latency by pulsing it
 * and timing the flash the camera sees. The per-laser median latencies become offsets relative to
 * a reference laser. These offsets are written into the shared settings, saved, and can be rolled
 * back once. Camera frames and errors arrive through events; the handlers reach the UI only
 * through Dispatcher.BeginInvoke, and fields they share are exchanged with Interlocked. A
 * measurement requires the network option, a running camera and at least two active lasers. It
 * opens a hardware session that every exit path closes again, and closing the window tears
 * everything down in a fixed order.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using LorriVel.Hardware;
using LorriVel.Models;
using LorriVel.Services;
using LorriVel.Services.SynqRay.Vision;

namespace LorriVel;

public partial class SynqRayVisionWindow : Window
{
    /// <summary>
    /// Resolution choices for the combo box; SelectStoredCameraMode snaps the stored width and
    /// height to the nearest entry here, so a stored mode outside this list is replaced by one of
    /// these.
    /// </summary>
    private static readonly IReadOnlyList<SynqRayCameraResolutionOption>
        StandardCameraResolutions =
        [
            new(640, 480, "640 × 480 (VGA)"),
            new(800, 600, "800 × 600 (SVGA)"),
            new(1024, 768, "1024 × 768 (XGA)"),
            new(1280, 720, "1280 × 720 (HD)"),
            new(1920, 1080, "1920 × 1080 (Full HD)"),
            new(2560, 1440, "2560 × 1440 (QHD)"),
            new(3840, 2160, "3840 × 2160 (4K UHD)")
        ];

    /// <summary>
    /// Requested frame-rate choices; the stored rate is snapped to the closest value, so 24 becomes
    /// 25.
    /// </summary>
    private static readonly IReadOnlyList<SynqRayCameraFrameRateOption>StandardCameraFrameRates =
    [
        new(15),
        new(25),
        new(30),
        new(50),
        new(60)
    ];

    /// <summary>
    /// Shared settings object, also bound as DataContext; camera mode, reference laser, offsets and
    /// the last report are written straight into it and persisted through _settingsService.
    /// </summary>
    private readonly MiniPlayerSettings _settings;
    private readonly SettingsService _settingsService;
    private readonly LaserHardwareOutputService _hardware;
    private readonly SynqRayVisionCameraService _camera = new();
    private readonly SynqRayVisionAnalyzer _analyzer = new();
    /// <summary>
    /// Lasers shown in the offset grid and the reference combo box; RefreshActiveLasers refills
    /// this same collection in place, so the bound controls never need a new source.
    /// </summary>
    private readonly ObservableCollection<LaserOutputConfig> _activeLasers = [];
    private IReadOnlyList<SynqRayVisionCameraInfo> _cameras = [];
    /// <summary>
    /// Token for the current camera start; replaced on every start and disposed on stop or close.
    /// </summary>
    private CancellationTokenSource? _cameraCts;
    /// <summary>
    /// Non-null only while a measurement runs; it is also the guard that keeps a second measurement
    /// from starting.
    /// </summary>
    private CancellationTokenSource? _measurementCts;
    /// <summary>
    /// Newest preview frame not yet shown; the frame handler overwrites it and ApplyLatestPreview
    /// takes it, so frames that arrive faster than the UI renders are dropped and only the latest
    /// is shown.
    /// </summary>
    private BitmapSource? _latestPreview;
    /// <summary>
    /// Laser id to offset, captured just before the last successful measurement changed the
    /// offsets; the restore button is enabled only while this is non-empty.
    /// </summary>
    private readonly Dictionary<int, int> _offsetsBeforeLastMeasurement = [];
    /// <summary>
    /// Stopwatch timestamp of the last queued status update, used to throttle status text.
    /// </summary>
    private long _lastStatusUiTicks;
    /// <summary>
    /// 0/1 flags switched with CompareExchange, so at most one preview dispatch and one status
    /// dispatch wait on the dispatcher at any time.
    /// </summary>
    private int _previewDispatchPending;
    private int _statusDispatchPending;
    /// <summary>
    /// True from a camera start attempt until stop or failure; preview dispatches are skipped while
    /// it is false.
    /// </summary>
    private bool _cameraPreviewEnabled;
    /// <summary>
    /// Set once in Closing; the frame and error handlers check it and stop queuing UI work.
    /// </summary>
    private bool _closing;

    internal SynqRayVisionWindow(
        MiniPlayerSettings settings,
        SettingsService settingsService,
        LaserHardwareOutputService hardware)
    {
        _settings = settings;
        _settingsService = settingsService;
        _hardware = hardware;
        InitializeComponent();
        DataContext = settings;
        // Item sources must be set before SelectStoredCameraMode can select matching entries;
        // camera discovery waits for Loaded.
        CameraResolutionComboBox.ItemsSource = StandardCameraResolutions;
        CameraFrameRateComboBox.ItemsSource = StandardCameraFrameRates;
        SelectStoredCameraMode();
        RefreshActiveLasers();
        LaserOffsetGrid.ItemsSource = _activeLasers;
        ReferenceLaserComboBox.ItemsSource = _activeLasers;
        ReportTextBox.Text = settings.LastSynqRayVisionReport;
        _camera.FrameArrived += Camera_FrameArrived;
        _camera.CameraError += Camera_CameraError;
        Loaded += SynqRayVisionWindow_Loaded;
        Closing += SynqRayVisionWindow_Closing;
    }

    /// <summary>
    /// Probes for cameras once the window has loaded; RefreshCamerasAsync catches its own probe
    /// failures.
    /// </summary>
    private async void SynqRayVisionWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshCamerasAsync();
    }

    private void SelectStoredCameraMode()
    {
        // Picks the entry with the smallest summed width and height distance: a stored 1366×768
        // scores 134 against 1280×720 and 342 against 1024×768, so 1280×720 is selected.
        var selectedResolution = StandardCameraResolutions.OrderBy(option => Math.Abs(option.Width - _settings.SynqRayVisionCameraWidth) + Math.Abs(option.Height - _settings.SynqRayVisionCameraHeight)).First();
        // OrderBy is stable, so ties keep list order: a stored 20 FPS is 5 away from both 15 and
        // 25 and maps to 15.
        var selectedFrameRate = StandardCameraFrameRates.OrderBy(option => Math.Abs(option.FramesPerSecond - _settings.SynqRayVisionRequestedFramesPerSecond)).First();
        CameraResolutionComboBox.SelectedItem = selectedResolution;
        CameraFrameRateComboBox.SelectedItem = selectedFrameRate;
        // Writes the snapped values back, so the settings hold exactly a listed mode.
        ApplySelectedCameraMode();
    }

    private void CameraMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        ApplySelectedCameraMode();
    }

    /// <summary>
    /// Copies the combo box selections into the settings; a null selection leaves that setting
    /// unchanged.
    /// </summary>
    private void ApplySelectedCameraMode()
    {
        if (CameraResolutionComboBox.SelectedItem is SynqRayCameraResolutionOption resolution)
        {
            _settings.SynqRayVisionCameraWidth = resolution.Width;
            _settings.SynqRayVisionCameraHeight = resolution.Height;
        }
        if (CameraFrameRateComboBox.SelectedItem is SynqRayCameraFrameRateOption frameRate)
        {
            _settings.SynqRayVisionRequestedFramesPerSecond = frameRate.FramesPerSecond;
        }
    }

    /// <summary>
    /// StartAsync receives the camera index and mode only at start, so these controls are locked
    /// while the camera runs.
    /// </summary>
    private void SetCameraModeControlsEnabled(bool enabled)
    {
        CameraComboBox.IsEnabled = enabled;
        CameraResolutionComboBox.IsEnabled = enabled;
        CameraFrameRateComboBox.IsEnabled = enabled;
        RefreshCameraButton.IsEnabled = enabled;
    }

    private void RefreshActiveLasers()
    {
        _settings.EnsureLaserSlots(50);
        // A laser counts as active only with its Active flag set and a non-blank Address; ordering
        // by id keeps the grid, the reference list and the measurement order the same.
        var active = _settings.Lasers.Where(laser => laser.Active && !string.IsNullOrWhiteSpace(laser.Address)).OrderBy(laser => laser.LaserId).ToArray();
        _activeLasers.Clear();
        foreach (var laser in active)
        {
            _activeLasers.Add(laser);
        }
        // If the stored reference id is not among the active lasers, the lowest-id active laser
        // becomes the reference; with no active lasers the stored id is kept.
        if (_activeLasers.Count > 0 && _activeLasers.All(laser => laser.LaserId != _settings.SynqRayVisionReferenceLaserId))
        {
            _settings.SynqRayVisionReferenceLaserId = _activeLasers[0].LaserId;
        }
    }

    private async void RefreshCameras_Click(object sender, RoutedEventArgs e)
    {
        await RefreshCamerasAsync();
    }

    private async Task RefreshCamerasAsync()
    {
        // Probing is refused while the camera runs; the user must stop it first.
        if (_camera.IsRunning)
        {
            CameraStatusText.Text = "Kamera zuerst stoppen, bevor erneut gesucht wird.";
            CameraStatusText.Foreground = System.Windows.Media.Brushes.Gold;
            return;
        }
        RefreshCameraButton.IsEnabled = false;
        CameraStatusText.Text = "Kameras werden gesucht …";
        CameraStatusText.Foreground =
            (System.Windows.Media.Brush)FindResource("MutedTextBrush");
        try
        {
            // Any exception from the probe, including a cancellation from this 12-second timeout,
            // ends in the catch below and is shown as a failed search.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            _cameras = await SynqRayVisionCameraService.ProbeAsync(12, timeout.Token);
            CameraComboBox.ItemsSource = _cameras;
            // Reselects the camera index stored in the settings, otherwise the first camera found;
            // with an empty list the selection becomes null.
            var selected = _cameras.FirstOrDefault(camera => camera.Index == _settings.SynqRayVisionCameraIndex) ?? _cameras.FirstOrDefault();
            CameraComboBox.SelectedItem = selected;
            CameraStatusText.Text = _cameras.Count == 0 ? "Keine verwendbare Kamera gefunden." : $"{_cameras.Count} Kamera(s) gefunden.";
            CameraStatusText.Foreground = _cameras.Count == 0 ? System.Windows.Media.Brushes.Gold : System.Windows.Media.Brushes.LightGreen;
        }
        catch (Exception exception)
        {
            CameraStatusText.Text = "Kamerasuche fehlgeschlagen: " + exception.Message;
            CameraStatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
        }
        finally
        {
            // Re-enabled on every path, including failure.
            RefreshCameraButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Toggles the camera: if it runs, this stops it; otherwise it starts the selected camera.
    /// </summary>
    private async void ToggleCamera_Click(object sender, RoutedEventArgs e)
    {
        if (_camera.IsRunning)
        {
            await StopCameraAsync();
            return;
        }
        if (CameraComboBox.SelectedItem is not SynqRayVisionCameraInfo camera)
        {
            MessageBox.Show(
                this,
                "Bitte zuerst eine Kamera auswählen.",
                "CALDEVIK SynqRay Vision",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        // The camera index and mode are stored in the settings before the start, so they are what
        // StartAsync receives and what is saved later.
        _settings.SynqRayVisionCameraIndex = camera.Index;
        ApplySelectedCameraMode();
        SetCameraModeControlsEnabled(false);
        // Disposes the token left over from an earlier start, if there is one.
        _cameraCts?.Dispose();
        _cameraCts = new CancellationTokenSource();
        try
        {
            _cameraPreviewEnabled = true;
            CameraStatusText.Text = "Kamera wird geöffnet …";
            CameraStatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush");
            await _camera.StartAsync(
                camera.Index,
                _settings.SynqRayVisionCameraWidth,
                _settings.SynqRayVisionCameraHeight,
                _settings.SynqRayVisionRequestedFramesPerSecond,
                _cameraCts.Token);
            CameraButton.Content = "Kamera stoppen";
            CameraStatusText.Text = "Kamera läuft. Die Analyse-FPS stabilisieren sich nach wenigen Sekunden.";
            CameraStatusText.Foreground = System.Windows.Media.Brushes.LightGreen;
        }
        catch (Exception exception)
        {
            // On failure StopCameraAsync resets the button, the controls and the preview; the
            // status is then overwritten with the error.
            _cameraPreviewEnabled = false;
            await StopCameraAsync();
            CameraStatusText.Text = "Kamera konnte nicht gestartet werden: " + exception.Message;
            CameraStatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
        }
    }
    private async Task StopCameraAsync()
    {
        // Preview is disabled and the pending frame is cleared first, so a dispatch still queued
        // finds nothing to show. Cancel and stop each swallow errors, so the UI reset below always
        // runs.
        _cameraPreviewEnabled = false;
        System.Threading.Interlocked.Exchange(ref _latestPreview, null);
        try { _cameraCts?.Cancel(); } catch { }
        try { await _camera.StopAsync(); } catch { }
        _cameraCts?.Dispose();
        _cameraCts = null;
        CameraButton.Content = "Kamera starten";
        SetCameraModeControlsEnabled(true);
        CameraStatusText.Text = "Kamera gestoppt.";
        CameraStatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush");
        CameraPreviewImage.Source = null;
        PreviewPlaceholder.Visibility = Visibility.Visible;
    }

    private void Camera_FrameArrived(SynqRayVisionFrame frame)
    {
        // The analyzer is fed before the closing check, so every frame reaches it;
        // CaptureBaselineAsync and WaitForFlashAsync in the measurement read from it.
        _analyzer.AddFrame(frame);
        if (_closing)
        {
            return;
        }
        if (frame.Preview is not null)
        {
            System.Threading.Interlocked.Exchange(ref _latestPreview, frame.Preview);
            QueueLatestPreview();
        }
        var now = Stopwatch.GetTimestamp();
        // Stopwatch.Frequency / 4 ticks is 250 ms, which allows at most four status updates per
        // second. CompareExchange queues a new update only after the previous one has run and
        // reset the flag in its finally block.
        if (now - System.Threading.Interlocked.Read(ref _lastStatusUiTicks) >= Stopwatch.Frequency / 4 &&
            System.Threading.Interlocked.CompareExchange(ref _statusDispatchPending, 1, 0) == 0)
        {
            // The time is recorded when the update is queued, not when it is shown.
            System.Threading.Interlocked.Exchange(ref _lastStatusUiTicks, now);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    if (_closing)
                    {
                        return;
                    }
                    CameraStatusText.Text =
                        $"Kamera läuft · {_camera.NegotiatedWidth}×{_camera.NegotiatedHeight} · " +
                        $"Treiber {_camera.DriverFramesPerSecond:0.#} FPS · " +
                        $"Erfassung {_camera.MeasuredFramesPerSecond:0.0} FPS · " +
                        $"Analyse {_camera.MeasuredAnalysisFramesPerSecond:0.0} FPS · " +
                        $"Vorschau bis 60 FPS · {_camera.ActiveBackendName}/{_camera.ActiveFourCc}";
                    // Green only when capture reaches 50 FPS and analysis reaches 25 FPS: 60/30
                    // shows green and 60/20 shows gold. The 25 matches the minimum that
                    // MeasureAllLasersAsync requires.
                    CameraStatusText.Foreground = _camera.MeasuredFramesPerSecond >= 50.0 && _camera.MeasuredAnalysisFramesPerSecond >= 25.0 ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.Gold;
                }
                finally
                {
                    System.Threading.Interlocked.Exchange(ref _statusDispatchPending, 0);
                }
            }));
        }
    }

    private void QueueLatestPreview()
    {
        if (_closing || !_cameraPreviewEnabled)
        {
            return;
        }
        // Only one Render-priority dispatch is pending at a time; later frames just replace
        // _latestPreview, and that dispatch picks up the newest one.
        if (System.Threading.Interlocked.CompareExchange(ref _previewDispatchPending, 1, 0) != 0)
        {
            return;
        }
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new Action(ApplyLatestPreview));
    }

    private void ApplyLatestPreview()
    {
        try
        {
            // Takes the newest frame and empties the slot in one atomic step, so the same frame is
            // not shown twice.
            var preview = System.Threading.Interlocked.Exchange(
                ref _latestPreview,
                null);
            if (_closing || !_cameraPreviewEnabled || preview is null)
            {
                return;
            }
            CameraPreviewImage.Source = preview;
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // The flag is cleared before _latestPreview is checked again. A frame stored while
            // this dispatch ran found the flag set and was not queued; it is queued here instead.
            System.Threading.Interlocked.Exchange(ref _previewDispatchPending, 0);
            if (!_closing && _cameraPreviewEnabled &&
                System.Threading.Volatile.Read(ref _latestPreview) is not null)
            {
                QueueLatestPreview();
            }
        }
    }

    private void Camera_CameraError(string error)
    {
        // Marshals camera errors to the UI thread; only the status text changes, and the camera
        // state is left as is.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            if (_closing)
            {
                return;
            }
            CameraStatusText.Text = "Kamerafehler: " + error;
            CameraStatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
        }));
    }

    private async void StartMeasurement_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order: no measurement already running, network option enabled, camera
        // running, and at least two active lasers with an address.
        if (_measurementCts is not null) return;
        if (!_settings.SynqRayNetworkEnabled)
        {
            MessageBox.Show(
                this,
                "Bitte zuerst CALDEVIK SynqRay Network in den Player-Optionen aktivieren.",
                "CALDEVIK SynqRay Vision",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        if (!_camera.IsRunning)
        {
            MessageBox.Show(
                this,
                "Bitte zuerst die Kamera starten.",
                "CALDEVIK SynqRay Vision",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }
        RefreshActiveLasers();
        if (_activeLasers.Count < 2)
        {
            MessageBox.Show(
                this,
                "Für den optischen Vergleich müssen mindestens zwei aktive Projektoren mit DAC-Adresse eingerichtet sein.",
                "CALDEVIK SynqRay Vision",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        var session = new CancellationTokenSource();
        // Stored so CancelMeasurement_Click and Closing can cancel this run.
        _measurementCts = session;
        SetMeasurementUi(true);
        try
        {
            var measurements =
                await MeasureAllLasersAsync(session.Token);

            // The snapshot is taken only after the measurement succeeded, so a cancelled or failed
            // run leaves both the offsets and the previous snapshot unchanged; it covers only the
            // active lasers.
            _offsetsBeforeLastMeasurement.Clear();
            foreach (var laser in _activeLasers)
            {
                _offsetsBeforeLastMeasurement[laser.LaserId] =
                    laser.SynqRayManualOffsetMilliseconds;
            }
            ApplyOpticalOffsets(measurements);
            // The new offsets and report are saved straight away; RestoreOffsets_Click can undo
            // them.
            _settingsService.Save(_settings);
            ReportTextBox.Text = _settings.LastSynqRayVisionReport;
            MeasurementStatusText.Text =
                "Optischer Feinabgleich abgeschlossen und gespeichert.";
            MeasurementStatusText.Foreground = System.Windows.Media.Brushes.LightGreen;
            MeasurementProgress.Value = 100;
            RestoreOffsetsButton.IsEnabled =
                _offsetsBeforeLastMeasurement.Count > 0;
        }
        catch (OperationCanceledException)
        {
            MeasurementStatusText.Text =
                "Messung abgebrochen. Bereits vorhandene Offsets bleiben unverändert.";
            MeasurementStatusText.Foreground = System.Windows.Media.Brushes.Gold;
        }
        catch (Exception exception)
        {
            MeasurementStatusText.Text = "Messung fehlgeschlagen: " + exception.Message;
            MeasurementStatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
        }
        finally
        {
            try
            {
                // Ends the hardware session opened in MeasureAllLasersAsync on every exit path,
                // ignoring errors.
                _hardware.EndSynqRayVisionSession();
            }
            catch
            {
            }
            // Clears the field only if it still holds this run's token.
            if (_measurementCts == session)
            {
                _measurementCts = null;
            }
            session.Dispose();
            SetMeasurementUi(false);
        }
    }

    /// <summary>
    /// Per-laser result: median latency, median absolute deviation of the samples, and accepted
    /// pulses out of requested pulses.
    /// </summary>
    private readonly record struct OpticalMeasurement(double MedianLatencyMilliseconds, double MedianDeviationMilliseconds, int SuccessfulSamples, int RequestedSamples);

    private async Task<IReadOnlyDictionary<int, OpticalMeasurement>> MeasureAllLasersAsync(
        CancellationToken cancellationToken)
    {
        var cameraDeliveryFps = _camera.MeasuredFramesPerSecond;
        var analysisFps = _camera.MeasuredAnalysisFramesPerSecond;
        // The effective rate is the lower of capture and analysis FPS, and 0 if either is not
        // positive. Capture 60 with analysis 22 gives 22, which is rejected before any hardware
        // session starts.
        var effectiveFps = cameraDeliveryFps > 0 && analysisFps > 0 ? Math.Min(cameraDeliveryFps, analysisFps) : 0;
        if (effectiveFps < 25.0)
        {
            throw new InvalidOperationException($"Die effektive Kamera-/Analysegeschwindigkeit beträgt nur {effectiveFps:0.0} FPS. SynqRay Vision benötigt mindestens 25 FPS; bitte Auflösung reduzieren oder eine schnellere Kamera verwenden.");
        }
        var lasers =
            _activeLasers.OrderBy(laser => laser.LaserId).ToArray();

        // Repeats are clamped to 3..9, and at least 60% of pulses, rounded up, must be accepted: 3
        // needs 2, 7 needs 5 (4.2 rounded up), 9 needs 6.
        var repeats = Math.Clamp(_settings.SynqRayVisionRepeats, 3, 9);
        var requiredHits = Math.Max(1, (int)Math.Ceiling(repeats * 0.6));
        // One progress step per pulse: 4 lasers × 5 repeats gives 20 steps of 5% each.
        var total = lasers.Length * repeats;
        var completed = 0;
        var results = new Dictionary<int, OpticalMeasurement>();
        MeasurementStatusText.Text = "DAC-Ausgänge werden schwarz vorgepuffert …";
        // Opened here but closed by the caller's finally block, so a throw anywhere below still
        // ends the session.
        await _hardware.BeginSynqRayVisionSessionAsync(_settings, cancellationToken);

        foreach (var laser in lasers)
        {
            var samples = new List<double>();
            for (var repeat = 1; repeat <= repeats; repeat++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                MeasurementStatusText.Text =
                    $"Laser {laser.LaserId}: Messung {repeat}/{repeats} · Grundsignal …";
                await Task.Delay(_settings.SynqRayVisionSettleMilliseconds, cancellationToken);
                // Cleared after the settle delay, so the baseline uses only frames from after the
                // delay.
                _analyzer.Clear();
                // The baseline window is half the settle time, clamped to 250–600 ms: 800 gives
                // 400, 300 gives 250 and 2000 gives 600.
                var baselineMilliseconds = Math.Clamp(_settings.SynqRayVisionSettleMilliseconds / 2, 250, 600);
                var baseline = await _analyzer.CaptureBaselineAsync(
                    TimeSpan.FromMilliseconds(baselineMilliseconds),
                    cancellationToken);

                MeasurementStatusText.Text =
                    $"Laser {laser.LaserId}: Messung {repeat}/{repeats} · Messimpuls …";
                var expectedVisibleTicks = await _hardware.RunSynqRayVisionPulseAsync(
                    _settings,
                    laser.LaserId,
                    TimeSpan.FromMilliseconds(_settings.SynqRayVisionPulseMilliseconds),
                    cancellationToken);
                // The flash search starts Stopwatch.Frequency / 50 ticks (20 ms) before the
                // expected visible time and gives up after 2 s.
                var flash = await _analyzer.WaitForFlashAsync(
                    expectedVisibleTicks - Stopwatch.Frequency / 50,
                    baseline,
                    TimeSpan.FromSeconds(2),
                    cancellationToken);
                if (flash is not null)
                {
                    // Converts the tick difference to milliseconds: with a frequency of
                    // 10,000,000, a gap of 450,000 ticks gives 45 ms. Only deltas from -100 to
                    // 1500 ms become samples; others are dropped without a status change.
                    var delta = (flash.TimestampTicks -
                                expectedVisibleTicks) * 1000.0 / Stopwatch.Frequency;
                    if (delta >= -100 && delta <= 1500)
                    {
                        samples.Add(delta);
                        MeasurementStatusText.Text =
                            $"Laser {laser.LaserId}: optische Laufzeit {delta:0.0} ms";
                    }
                }
                if (flash is null)
                {
                    MeasurementStatusText.Text =
                        $"Laser {laser.LaserId}: Impuls {repeat}/{repeats} nicht sicher erkannt – Messreihe läuft weiter.";
                }
                completed++;
                MeasurementProgress.Value = completed * 100.0 / total;
            }
            // Too few accepted pulses for any laser aborts the whole run, so no laser's offset is
            // changed.
            if (samples.Count < requiredHits)
            {
                throw new InvalidOperationException(
                    $"Laser {laser.LaserId}: nur {samples.Count}/{repeats} Messimpulse wurden sicher erkannt. Projektionsfläche, Kamerabild und Sichtbarkeit der Messmarke prüfen.");
            }
            // Median expects sorted input. For samples [10, 12, 40] the median is 12 and the
            // deviations [0, 2, 28] give 2, so one outlier barely shifts either value.
            samples.Sort();
            var median = Median(samples);
            var absoluteDeviations =
                samples.Select(value => Math.Abs(value - median))
                       .OrderBy(value => value)
                       .ToArray();
            var medianDeviation = Median(absoluteDeviations);
            results[laser.LaserId] = new OpticalMeasurement(
                median,
                medianDeviation,
                samples.Count,
                repeats);
        }
        return results;
    }

    private void ApplyOpticalOffsets(
        IReadOnlyDictionary<int, OpticalMeasurement> measurements)
    {
        // If the stored reference laser was not measured, the lowest measured id is used and
        // stored as the new reference.
        if (!measurements.TryGetValue(_settings.SynqRayVisionReferenceLaserId, out var reference))
        {
            var fallbackId = measurements.Keys.OrderBy(id => id).First();
            reference = measurements[fallbackId];
            _settings.SynqRayVisionReferenceLaserId = fallbackId;
        }
        var referenceLatency = reference.MedianLatencyMilliseconds;

        var builder = new StringBuilder();
        builder.AppendLine(
            $"CALDEVIK SynqRay Vision · {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
        builder.AppendLine(
            $"Referenz: Laser {_settings.SynqRayVisionReferenceLaserId} · optische Laufzeit {referenceLatency:0.0} ms");
        builder.AppendLine();
        builder.AppendLine("Laser | optische Laufzeit | Streuung | Treffer | gespeicherter Offset | Wirkung");
        foreach (var laser in _activeLasers.OrderBy(laser => laser.LaserId))
        {
            if (!measurements.TryGetValue(laser.LaserId, out var measurement))
            {
                continue;
            }
            // The offset change is the reference latency minus this laser's latency, added to the
            // existing offset and clamped to ±250 ms. With reference 80, laser 95 and existing
            // offset 10: raw is -15 and the new offset is -5, labelled 5 ms earlier. The reference
            // laser gets a raw value of 0 and keeps its offset, and repeated runs add to earlier
            // offsets.
            var rawOffset = (int)Math.Round(
                referenceLatency - measurement.MedianLatencyMilliseconds);
            var clampedOffset = Math.Clamp(
                laser.SynqRayManualOffsetMilliseconds + rawOffset,
                -250,
                250);
            laser.SynqRayManualOffsetMilliseconds = clampedOffset;
            // Negative offsets are labelled earlier, positive ones later, and zero as the
            // reference.
            var direction = clampedOffset < 0
                ? $"{Math.Abs(clampedOffset)} ms früher"
                : clampedOffset > 0 ? $"{clampedOffset} ms später" : "Referenz";
            // Fixed column widths line up the text report in the report box.
            builder.AppendLine(
                $"{laser.LaserId,5} | " +
                $"{measurement.MedianLatencyMilliseconds,17:0.0} ms | " +
                $"{measurement.MedianDeviationMilliseconds,8:0.0} ms | " +
                $"{measurement.SuccessfulSamples,2}/{measurement.RequestedSamples,-2} | " +
                $"{clampedOffset,17} ms | {direction}");
        }
        builder.AppendLine();
        builder.AppendLine(
            "Die Netzwerkkompensation bleibt die Basis. Die optischen Offsets gleichen zusätzlich DAC-Puffer, Scanner- und Projektorreaktion aus.");
        // Stored in the settings, so the constructor can show it again the next time the window
        // opens.
        _settings.LastSynqRayVisionReport = builder.ToString();
    }

    /// <summary>
    /// Expects sorted input and returns 0 for an empty list. An odd count takes the middle value;
    /// an even count averages the two middle values, so [10, 12, 14, 40] gives 13.
    /// </summary>
    private static double Median(IReadOnlyList<double> sorted)
    {
        if (sorted.Count == 0) return 0;
        var middle = sorted.Count / 2;
        return sorted.Count % 2 != 0
            ? sorted[middle]
            : (sorted[middle - 1] + sorted[middle]) * 0.5;
    }

    private void SetMeasurementUi(bool running)
    {
        MeasureButton.IsEnabled = !running;
        CancelMeasurementButton.IsEnabled = running;
        RestoreOffsetsButton.IsEnabled = !running && _offsetsBeforeLastMeasurement.Count > 0;
        ConfigurationScrollViewer.IsEnabled = !running;
        CameraButton.IsEnabled = !running;
        // Camera selection and mode controls are enabled only when neither a measurement nor the
        // camera is running.
        var cameraStopped = !running && !_camera.IsRunning;
        RefreshCameraButton.IsEnabled = cameraStopped;
        CameraComboBox.IsEnabled = cameraStopped;
        CameraResolutionComboBox.IsEnabled = cameraStopped;
        CameraFrameRateComboBox.IsEnabled = cameraStopped;
        ReferenceLaserComboBox.IsEnabled = !running;
        // Progress stays at 100 after success; a cancelled or failed run resets it to 0.
        if (!running && MeasurementProgress.Value < 100)
        {
            MeasurementProgress.Value = 0;
        }
    }

    private void RestoreOffsets_Click(object sender, RoutedEventArgs e)
    {
        if (_offsetsBeforeLastMeasurement.Count == 0)
        {
            return;
        }
        // Writes the snapshot back to every laser slot whose id it contains, then saves.
        foreach (var laser in _settings.Lasers)
        {
            if (_offsetsBeforeLastMeasurement.TryGetValue(
                    laser.LaserId,
                    out var offset))
            {
                laser.SynqRayManualOffsetMilliseconds = offset;
            }
        }
        _settingsService.Save(_settings);
        LaserOffsetGrid.Items.Refresh();
        MeasurementStatusText.Text =
            "Die Offsets vor der letzten erfolgreichen Messung wurden wiederhergestellt und gespeichert.";
        MeasurementStatusText.Foreground = System.Windows.Media.Brushes.LightGreen;
        // Clearing the snapshot allows one undo per successful measurement.
        _offsetsBeforeLastMeasurement.Clear();
        RestoreOffsetsButton.IsEnabled = false;
    }

    private void CancelMeasurement_Click(object sender, RoutedEventArgs e)
    {
        // Only signals cancellation; StartMeasurement_Click's finally block ends the session and
        // resets the UI.
        try { _measurementCts?.Cancel(); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SynqRayVisionWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The flags are set first so the frame and error handlers stop queuing UI work. Then the
        // measurement is cancelled, the hardware session ended, the camera stopped synchronously,
        // the events detached and the camera disposed; finally the settings are saved, with errors
        // ignored.
        _closing = true;
        _cameraPreviewEnabled = false;
        System.Threading.Interlocked.Exchange(ref _latestPreview, null);
        try { _measurementCts?.Cancel(); } catch { }
        try { _hardware.EndSynqRayVisionSession(); } catch { }
        try { _camera.StopAsync().GetAwaiter().GetResult(); } catch { }
        _cameraCts?.Dispose();
        _cameraCts = null;
        _camera.FrameArrived -= Camera_FrameArrived;
        _camera.CameraError -= Camera_CameraError;
        _camera.Dispose();
        try
        {
            _settingsService.Save(_settings);
        }
        catch
        {
        }
    }
}
