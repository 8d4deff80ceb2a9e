/*
 * Opens a webcam through OpenCV and turns its frames into per-frame brightness, marker and motion
 * figures plus throttled preview bitmaps. Starting probes Media Foundation and DirectShow in turn,
 * scores each on resolution, measured speed and pixel format, then reopens the winner and starts
 * two thread-pool loops. The capture loop reads every frame into one reused Mat; only when the
 * analysis loop has set analysisFrameRequested does it copy the newest frame into a single pending
 * slot and release a one-count semaphore. The analysis loop waits on that semaphore, processes the
 * frame, raises FrameArrived and hands the Mat back as a spare buffer. lifecycleGate serializes
 * start, stop and dispose; stateGate guards handles and statistics; analysisFrameGate guards the
 * frame slots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;

namespace LorriVel.Services.SynqRay.Vision;

public sealed class SynqRayVisionCameraService : IDisposable
{
    /// <summary>
    /// Guards capture, captureCancellation, both tasks and every measured or negotiated value the
    /// public properties return, so a reader never sees a half-updated start.
    /// </summary>
    private readonly object stateGate = new();
    /// <summary>
    /// Guards pendingAnalysisFrame, pendingAnalysisTimestamp and reusableAnalysisFrame, the three
    /// fields the capture and analysis loops pass Mats through.
    /// </summary>
    private readonly object analysisFrameGate = new();
    /// <summary>
    /// Starts at zero with a maximum of one, so any number of signals before the analysis loop
    /// wakes collapse into a single wakeup.
    /// </summary>
    private readonly SemaphoreSlim analysisFrameReady = new(0, 1);
    /// <summary>
    /// Only one start, stop or dispose runs at a time; each waits here for the previous one to
    /// finish.
    /// </summary>
    private readonly SemaphoreSlim lifecycleGate = new(1, 1);

    private VideoCapture? capture;
    private CancellationTokenSource? captureCancellation;
    private Task? captureTask;
    private Task? analysisTask;
    /// <summary>
    /// Holds at most one copied frame awaiting analysis; a newer copy replaces it and the replaced
    /// Mat is disposed.
    /// </summary>
    private Mat? pendingAnalysisFrame;
    /// <summary>
    /// One spare Mat handed back after analysis so the capture loop can copy into existing memory;
    /// when the slot is already taken, the extra Mat is disposed instead.
    /// </summary>
    private Mat? reusableAnalysisFrame;
    private long pendingAnalysisTimestamp;
    /// <summary>
    /// Set to 1 by the analysis loop before each wait and reset to 0 by the capture loop's
    /// CompareExchange, so each request yields at most one copied frame.
    /// </summary>
    private int analysisFrameRequested;
    /// <summary>
    /// The three tick fields hold Stopwatch timestamps; 0 means no frame has been seen yet in the
    /// current session.
    /// </summary>
    private long lastPreviewTicks;
    private long lastCaptureTicks;
    private long lastAnalysisTicks;
    private double measuredCaptureFramesPerSecond;
    private double measuredAnalysisFramesPerSecond;
    private double driverFramesPerSecond;
    /// <summary>
    /// Shown until a capture opens; StopCoreAsync does not reset this or the other negotiated
    /// values, so they keep the last session's figures after a stop.
    /// </summary>
    private string activeBackendName = "—";
    private string activeFourCc = "AUTO";
    private int negotiatedWidth;
    private int negotiatedHeight;
    /// <summary>
    /// 0 while usable, 1 while Dispose is stopping the camera, 2 once it has finished; any nonzero
    /// value makes ThrowIfDisposed throw and StopAsync return at once.
    /// </summary>
    private int disposeState;

    /// <summary>
    /// Raised on the analysis loop's thread-pool thread, not the UI thread; the preview inside is
    /// frozen, so handlers may pass it to another thread.
    /// </summary>
    public event Action<SynqRayVisionFrame>? FrameArrived;
    /// <summary>
    /// Raised from either loop with the exception message, only when the loop failed while its
    /// token was not cancelled.
    /// </summary>
    public event Action<string>? CameraError;

    /// <summary>
    /// Becomes false as soon as the capture loop has ended, including after a read error, even
    /// before StopAsync clears the task.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (stateGate)
                return captureTask is { IsCompleted: false };
        }
    }

    public double MeasuredFramesPerSecond
    {
        get
        {
            lock (stateGate)
                return measuredCaptureFramesPerSecond;
        }
    }

    public double MeasuredAnalysisFramesPerSecond
    {
        get
        {
            lock (stateGate)
                return measuredAnalysisFramesPerSecond;
        }
    }

    public double DriverFramesPerSecond
    {
        get
        {
            lock (stateGate)
                return driverFramesPerSecond;
        }
    }

    public string ActiveBackendName
    {
        get
        {
            lock (stateGate)
                return activeBackendName;
        }
    }

    public string ActiveFourCc
    {
        get
        {
            lock (stateGate)
                return activeFourCc;
        }
    }

    public int NegotiatedWidth
    {
        get
        {
            lock (stateGate)
                return negotiatedWidth;
        }
    }

    public int NegotiatedHeight
    {
        get
        {
            lock (stateGate)
                return negotiatedHeight;
        }
    }

    /// <summary>
    /// Runs on the thread pool and opens indices 0 upward on DirectShow only, reading one frame
    /// from each to learn its size and pairing it with the DirectShow friendly name at the same
    /// position.
    /// </summary>
    public static Task<IReadOnlyList<SynqRayVisionCameraInfo>> ProbeAsync(int maximumCameraCount, CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<SynqRayVisionCameraInfo>>(() =>
        {
            List<SynqRayVisionCameraInfo> cameras = new();
            IReadOnlyList<string> directShowNames = DirectShowCameraNames.TryEnumerate();
            // Keeps the scan between 1 and 12 indices, so a request of 0 scans one index and a
            // request of 20 scans twelve.
            int maximum = Math.Clamp(maximumCameraCount, 1, 12);
            int consecutiveFailures = 0;

            for (int index = 0; index < maximum; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                using VideoCapture? candidate = TryOpenCapture(index, VideoCaptureAPIs.DSHOW);
                // Each candidate is disposed at the end of its iteration by the using declaration,
                // so probing never leaves a device open.
                if (candidate is null || !candidate.IsOpened())
                {
                    consecutiveFailures++;
                    // Stops after three failures in a row only once a camera was found; for
                    // example, with cameras at 0 and 1 and none at 2, 3 and 4, the scan ends at
                    // index 4. With none found it tries every index.
                    if (cameras.Count > 0 && consecutiveFailures >= 3)
                        break;
                    continue;
                }

                consecutiveFailures = 0;
                using Mat frame = new();
                // The read result is ignored; an empty frame makes the size lines below fall back
                // to the properties the driver reports.
                candidate.Read(frame);

                int width = frame.Empty() ? Math.Max(0, (int)Math.Round(candidate.Get(VideoCaptureProperties.FrameWidth))) : frame.Cols;
                int height = frame.Empty() ? Math.Max(0, (int)Math.Round(candidate.Get(VideoCaptureProperties.FrameHeight))) : frame.Rows;
                double fps = NormalizeFps(candidate.Get(VideoCaptureProperties.Fps));
                // Names and indices line up by position, so a blank name or a shorter name list
                // yields the numbered fallback label.
                string baseName = index < directShowNames.Count && !string.IsNullOrWhiteSpace(directShowNames[index]) ? directShowNames[index].Trim() : $"Kamera {index + 1}";
                // For 1280, 720 and 30 the mode reads "1280×720 · 30 FPS"; an FPS of 0 drops the
                // rate, and an unknown size gives a plain status word.
                string mode = width > 0 && height > 0 ? $"{width}×{height}" + (fps > 0 ? $" · {fps:0.#} FPS" : string.Empty) : "bereit";

                cameras.Add(new SynqRayVisionCameraInfo(
                    index,
                    baseName,
                    $"Kamera {index + 1} · {baseName} · {mode}",
                    width,
                    height,
                    fps));
            }

            return cameras;
        }, cancellationToken);
    }

    /// <summary>
    /// Stops any running session, opens the best backend on the thread pool, then publishes the
    /// capture and starts both loops inside one stateGate lock.
    /// </summary>
    public async Task StartAsync(
        int cameraIndex,
        int requestedWidth,
        int requestedHeight,
        double requestedFramesPerSecond,
        CancellationToken cancellationToken)
    {
        // Checked before waiting so a disposed service fails fast; the later checks repeat it
        // because Dispose can begin during any of the awaits below.
        ThrowIfDisposed();

        await lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        OpenedCapture? opened = null;
        // Once true, the capture belongs to the state fields and StopCoreAsync disposes it; while
        // false, the finally block disposes it, for example when disposal or cancellation strikes
        // after opening.
        bool ownershipTransferred = false;

        try
        {
            ThrowIfDisposed();
            await StopCoreAsync().ConfigureAwait(false);
            ThrowIfDisposed();
            OpenedCapture localOpened = await Task.Run(
                () => OpenBestCapture(cameraIndex, requestedWidth, requestedHeight, requestedFramesPerSecond, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            opened = localOpened;
            ThrowIfDisposed();
            // Linked to the caller's token, so cancelling the token given to StartAsync later also
            // ends both loops.
            CancellationTokenSource localCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            lock (stateGate)
            {
                capture = localOpened.Capture;
                captureCancellation = localCancellation;
                measuredCaptureFramesPerSecond = 0d;
                measuredAnalysisFramesPerSecond = 0d;
                lastCaptureTicks = 0;
                lastAnalysisTicks = 0;
                lastPreviewTicks = 0;
                driverFramesPerSecond = localOpened.DriverFramesPerSecond;
                activeBackendName = localOpened.BackendName;
                activeFourCc = localOpened.FourCc;
                negotiatedWidth = localOpened.Width;
                negotiatedHeight = localOpened.Height;
                // A request flag or semaphore signal left from a previous session is cleared so
                // the new analysis loop cannot wake to a stale signal.
                Interlocked.Exchange(ref analysisFrameRequested, 0);
                DrainAnalysisSignal();
                // Both tasks are started with CancellationToken.None so each always runs its
                // delegate and ends through its own token check inside the loop.
                captureTask = Task.Run(() => CaptureLoop(localOpened.Capture, localCancellation.Token), CancellationToken.None);
                analysisTask = Task.Run(() => AnalysisLoop(localCancellation.Token), CancellationToken.None);
                ownershipTransferred = true;
            }
        }
        finally
        {
            if (!ownershipTransferred)
                opened?.Capture.Dispose();
            lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Returns without waiting once disposal has begun, because Dispose performs the stop itself
    /// under lifecycleGate.
    /// </summary>
    public async Task StopAsync()
    {
        if (Volatile.Read(ref disposeState) != 0)
            return;

        await lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Callers must hold lifecycleGate. Fields are detached under stateGate first, so properties
    /// and a following start see no session; the detached resources are then shut down outside the
    /// lock.
    /// </summary>
    private async Task StopCoreAsync()
    {
        Task? localCaptureTask;
        Task? localAnalysisTask;
        CancellationTokenSource? localCancellation;
        VideoCapture? localCapture;

        lock (stateGate)
        {
            localCaptureTask = captureTask;
            localAnalysisTask = analysisTask;
            localCancellation = captureCancellation;
            localCapture = capture;
            captureTask = null;
            analysisTask = null;
            captureCancellation = null;
            capture = null;
        }

        // Every exception from cancelling or awaiting the loops is swallowed, so the finally block
        // always releases the device and frame buffers.
        try
        {
            localCancellation?.Cancel();
            // The device is released before awaiting, but disposed only in finally once both loops
            // have ended, since the capture loop uses this object until it exits.
            localCapture?.Release();
            // Wakes an analysis loop that is blocked on the semaphore.
            SignalAnalysisFrame();

            // Skips missing tasks; when nothing had been started both are null and nothing is
            // awaited.
            Task[] tasks = new[] { localCaptureTask, localAnalysisTask }.Where(task => task is not null).Cast<Task>().ToArray();
            if (tasks.Length > 0)
                await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            localCapture?.Dispose();
            localCancellation?.Dispose();
            // By now both loops have finished, so the frame slots can be emptied without racing a
            // loop that still uses them.
            lock (analysisFrameGate)
            {
                pendingAnalysisFrame?.Dispose();
                pendingAnalysisFrame = null;
                reusableAnalysisFrame?.Dispose();
                reusableAnalysisFrame = null;
                pendingAnalysisTimestamp = 0;
            }
            Interlocked.Exchange(ref analysisFrameRequested, 0);
            // A signal raised during shutdown is drained here so it cannot carry into the next
            // StartAsync.
            DrainAnalysisSignal();
        }
    }

    /// <summary>
    /// Reads continuously into one reused Mat, so the driver is read at its own rate whether or not
    /// analysis keeps up; frames are copied only on request.
    /// </summary>
    private void CaptureLoop(VideoCapture localCapture, CancellationToken cancellationToken)
    {
        try
        {
            using Mat rawFrame = new();

            while (!cancellationToken.IsCancellationRequested)
            {
                // Failed or empty reads sleep 1 ms before retrying instead of spinning a core.
                if (!localCapture.Read(rawFrame) || rawFrame.Empty())
                {
                    Thread.Sleep(1);
                    continue;
                }

                long timestamp = Stopwatch.GetTimestamp();
                // The capture rate counts every good frame, including those the analysis loop
                // never receives.
                UpdateMeasuredCaptureFps(timestamp);

                // Atomically turns a pending request from 1 to 0, so only this pass answers it.
                if (Interlocked.CompareExchange(ref analysisFrameRequested, 0, 1) == 1)
                {
                    Mat copiedFrame;
                    lock (analysisFrameGate)
                    {
                        // Takes the spare Mat out of its slot, or allocates one, so AnalysisLoop
                        // can return another spare meanwhile without two owners of one Mat.
                        copiedFrame = reusableAnalysisFrame ?? new Mat();
                        reusableAnalysisFrame = null;
                    }

                    bool transferred = false;
                    try
                    {
                        // SynqRay must sample the newest complete camera image rather
                        // than draining a device-driver queue. Older images are
                        // overwritten in memory and deliberately never rendered.
                        rawFrame.CopyTo(copiedFrame);

                        Mat? replacedFrame;
                        lock (analysisFrameGate)
                        {
                            replacedFrame = pendingAnalysisFrame;
                            pendingAnalysisFrame = copiedFrame;
                            pendingAnalysisTimestamp = timestamp;
                            transferred = true;
                        }
                        // The replaced frame was never picked up by analysis; it is disposed
                        // outside the lock to keep the critical section short.
                        replacedFrame?.Dispose();
                        SignalAnalysisFrame();
                    }
                    finally
                    {
                        // If CopyTo threw, the Mat is returned to the spare slot or disposed, so
                        // it is never lost.
                        if (!transferred)
                        {
                            lock (analysisFrameGate)
                            {
                                if (reusableAnalysisFrame is null)
                                    reusableAnalysisFrame = copiedFrame;
                                else
                                    copiedFrame.Dispose();
                            }
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors arising after cancellation, such as reads on a released device, are not
            // reported.
            if (!cancellationToken.IsCancellationRequested)
                CameraError?.Invoke(ex.Message);
        }
        finally
        {
            // Signals on every exit path so a waiting analysis loop wakes; it then finds no
            // pending frame and loops back to its token check.
            SignalAnalysisFrame();
        }
    }

    /// <summary>
    /// Allocates its working Mats once and reuses them every pass: request a frame, wait, take the
    /// pending frame, compute metrics, raise FrameArrived, then recycle the source Mat.
    /// </summary>
    private void AnalysisLoop(CancellationToken cancellationToken)
    {
        try
        {
            using Mat bgrFrame = new();
            using Mat analysisFrame = new();
            using Mat grayscale = new();
            using Mat previousGrayscale = new();
            using Mat difference = new();
            using Mat changedMask = new();
            using Mat luminanceThreshold = new();
            using Mat hsv = new();
            using Mat saturatedColorMask = new();
            using Mat markerMask = new();

            while (!cancellationToken.IsCancellationRequested)
            {
                // The request is set again before every wait, so after a timeout the capture loop
                // is still asked for a frame.
                Interlocked.Exchange(ref analysisFrameRequested, 1);
                // Returns false after 120 ms without a signal and the loop re-arms; on
                // cancellation it throws OperationCanceledException, which ends the loop quietly.
                if (!analysisFrameReady.Wait(120, cancellationToken))
                    continue;

                Mat? sourceFrame;
                long timestamp;
                lock (analysisFrameGate)
                {
                    sourceFrame = pendingAnalysisFrame;
                    timestamp = pendingAnalysisTimestamp;
                    pendingAnalysisFrame = null;
                    pendingAnalysisTimestamp = 0;
                }

                // Wakeups from stop or from the capture loop exiting arrive with no frame and
                // simply loop.
                if (sourceFrame is null)
                    continue;

                try
                {
                    // At smaller display sizes the 640 px cap is visually unchanged,
                    // but it reduces the analysis workload by more than 2.6× at
                    // common 16:10 camera resolutions.
                    NormalizeToBgr(sourceFrame, bgrFrame);
                    // Uses the frame's capture timestamp, so this measures how often frames reach
                    // analysis, not how long analysis takes.
                    UpdateMeasuredAnalysisFps(timestamp);
                    int analysisWidth = Math.Min(640, bgrFrame.Cols);
                    // Keeps the aspect ratio: 1920×1200 becomes 640×400, while a 480-pixel-wide
                    // frame keeps its size and is copied unchanged below.
                    int analysisHeight = Math.Max(1, (int)Math.Round(bgrFrame.Rows * (analysisWidth / (double)bgrFrame.Cols)));

                    if (analysisWidth != bgrFrame.Cols || analysisHeight != bgrFrame.Rows)
                        Cv2.Resize(bgrFrame, analysisFrame, new Size(analysisWidth, analysisHeight), 0, 0, InterpolationFlags.Area);
                    else
                        bgrFrame.CopyTo(analysisFrame);

                    Cv2.CvtColor(analysisFrame, grayscale, ColorConversionCodes.BGR2GRAY);
                    Cv2.CvtColor(analysisFrame, hsv, ColorConversionCodes.BGR2HSV);

                    // Gray values above 205 become 255 and all others 0.
                    Cv2.Threshold(grayscale, luminanceThreshold, 205, 255, ThresholdTypes.Binary);
                    // Marks pixels with saturation of at least 72 and value of at least 145 at any
                    // hue, since 8-bit OpenCV hue runs 0 to 179.
                    Cv2.InRange(hsv, new Scalar(0, 72, 145), new Scalar(179, 255, 255), saturatedColorMask);
                    // A pixel counts as marker when it is either bright or strongly coloured.
                    Cv2.BitwiseOr(luminanceThreshold, saturatedColorMask, markerMask);

                    double luminance = Cv2.Mean(grayscale).Val0;
                    // Percentage of marked pixels from 0 to 100; 12,800 marked out of 640×400 =
                    // 256,000 gives 5.
                    double markerCoverage = analysisFrame.Total() <= 0 ? 0 : Cv2.CountNonZero(markerMask) * 100d / analysisFrame.Total();
                    // Mean gray 100 with 5 % coverage gives 100 + 5 × 18 = 190.
                    double score = luminance + markerCoverage * 18d;

                    double motion = 0;
                    double changedArea = 0;
                    // Motion needs a previous frame of the same size, so the first frame and the
                    // first after a size change report 0.
                    if (!previousGrayscale.Empty() && previousGrayscale.Rows == grayscale.Rows && previousGrayscale.Cols == grayscale.Cols)
                    {
                        // The absolute difference counts pixels that became brighter and pixels
                        // that became darker alike.
                        Cv2.Absdiff(grayscale, previousGrayscale, difference);
                        // A pixel counts as changed when its gray level moved by more than 24.
                        Cv2.Threshold(difference, changedMask, 24, 255, ThresholdTypes.Binary);
                        changedArea = grayscale.Total() <= 0 ? 0 : Cv2.CountNonZero(changedMask) * 100d / grayscale.Total();
                        // A mean difference of 4 with 2 % changed area gives 4 × 1.5 + 2 × 40 =
                        // 86.
                        motion = Cv2.Mean(difference).Val0 * 1.5 + changedArea * 40d;
                    }

                    // The previous frame lives only as long as this loop, so each new start begins
                    // with zero motion.
                    grayscale.CopyTo(previousGrayscale);

                    BitmapSource? preview = null;
                    // Limits previews to about 60 per second; other frames are raised with a null
                    // preview. Max keeps the interval at least one tick.
                    long previewInterval = Math.Max(1, Stopwatch.Frequency / 60);
                    // lastPreviewTicks is reset to 0 on start, so the first analysed frame always
                    // carries a preview.
                    if (timestamp - Interlocked.Read(ref lastPreviewTicks) >= previewInterval)
                    {
                        preview = CreateBitmapSource(analysisFrame);
                        Interlocked.Exchange(ref lastPreviewTicks, timestamp);
                    }

                    // Width and height report the full-size frame, while the preview is the
                    // downscaled one, at most 640 pixels wide.
                    FrameArrived?.Invoke(new SynqRayVisionFrame(
                        timestamp,
                        score,
                        motion,
                        luminance,
                        markerCoverage,
                        changedArea,
                        bgrFrame.Cols,
                        bgrFrame.Rows,
                        preview));
                }
                finally
                {
                    // Runs whether analysis succeeded or threw, so the source Mat either becomes
                    // the capture loop's spare or is disposed.
                    lock (analysisFrameGate)
                    {
                        if (reusableAnalysisFrame is null)
                            reusableAnalysisFrame = sourceFrame;
                        else
                            sourceFrame.Dispose();
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors arising after cancellation are not reported; any other error ends the
            // analysis loop while capture may keep running.
            if (!cancellationToken.IsCancellationRequested)
                CameraError?.Invoke(ex.Message);
        }
    }

    /// <summary>
    /// Probes MSMF then DSHOW, each opened, measured and closed; the highest score wins, ties go to
    /// the faster measured rate, and the winner is opened again and warmed up with three reads.
    /// </summary>
    private static OpenedCapture OpenBestCapture(int cameraIndex, int requestedWidth, int requestedHeight, double requestedFramesPerSecond, CancellationToken cancellationToken)
    {
        VideoCaptureAPIs[] backends = { VideoCaptureAPIs.MSMF, VideoCaptureAPIs.DSHOW };
        List<BackendProbe> probes = new();

        foreach (VideoCaptureAPIs backend in backends)
        {
            cancellationToken.ThrowIfCancellationRequested();
            BackendProbe? probe = ProbeBackend(cameraIndex, backend, requestedWidth, requestedHeight, requestedFramesPerSecond, cancellationToken);
            if (probe is not null)
                probes.Add(probe);
        }

        // Null only when neither backend produced a usable probe.
        BackendProbe? selected = probes
            .OrderByDescending(probe => probe.Score)
            .ThenByDescending(probe => probe.MeasuredFramesPerSecond)
            .FirstOrDefault();

        if (selected is null)
            throw new InvalidOperationException($"Kamera {cameraIndex + 1} konnte weder über Media Foundation noch DirectShow geöffnet werden.");

        // ProbeBackend disposed its capture, so the winning backend is opened again with the same
        // request.
        VideoCapture? capture = TryOpenConfiguredCapture(cameraIndex, selected.Api, requestedWidth, requestedHeight, requestedFramesPerSecond);
        if (capture is null || !capture.IsOpened())
        {
            capture?.Dispose();
            throw new InvalidOperationException($"Kamera {cameraIndex + 1} konnte mit {selected.BackendName} nicht erneut geöffnet werden.");
        }

        using (Mat warmup = new())
        {
            for (int index = 0; index < 3; index++)
            {
                // A cancelled start disposes the reopened capture, which the caller never receives.
                if (cancellationToken.IsCancellationRequested) capture.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
                capture.Read(warmup);
            }
        }

        // Values the driver reports after warm-up take precedence; zeros fall back to the figures
        // the probe recorded.
        int width = Math.Max(0, (int)Math.Round(capture.Get(VideoCaptureProperties.FrameWidth)));
        int height = Math.Max(0, (int)Math.Round(capture.Get(VideoCaptureProperties.FrameHeight)));
        double reportedFps = NormalizeFps(capture.Get(VideoCaptureProperties.Fps));
        string reportedFourCc = DecodeFourCc(capture.Get(VideoCaptureProperties.FourCC));

        return new OpenedCapture(
            capture,
            selected.BackendName,
            reportedFourCc,
            width > 0 ? width : selected.Width,
            height > 0 ? height : selected.Height,
            reportedFps > 0 ? reportedFps : selected.DriverFramesPerSecond);
    }

    /// <summary>
    /// Returns null when the backend cannot open or deliver two timed frames; otherwise it times up
    /// to 18 frames and scores the result.
    /// </summary>
    private static BackendProbe? ProbeBackend(int cameraIndex, VideoCaptureAPIs backend, int requestedWidth, int requestedHeight, double requestedFramesPerSecond, CancellationToken cancellationToken)
    {
        using VideoCapture? capture = TryOpenConfiguredCapture(cameraIndex, backend, requestedWidth, requestedHeight, requestedFramesPerSecond);
        if (capture is null || !capture.IsOpened())
            return null;

        using Mat warmup = new();
        for (int index = 0; index < 3; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            capture.Read(warmup);
        }

        int frameCount = 0;
        long firstTimestamp = 0;
        long lastTimestamp = 0;
        // Gives the timing loop roughly 1.35 seconds.
        long timeout = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * 1.35d);

        // Failed reads do not count toward the 18 frames but do use up the time budget.
        while (frameCount < 18 && Stopwatch.GetTimestamp() < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!capture.Read(warmup) || warmup.Empty())
                continue;

            long timestamp = Stopwatch.GetTimestamp();
            if (frameCount == 0)
                firstTimestamp = timestamp;
            lastTimestamp = timestamp;
            frameCount++;
        }

        // Two frames with distinct timestamps are needed for at least one measurable interval.
        if (frameCount < 2 || lastTimestamp <= firstTimestamp)
            return null;

        // Counts intervals, not frames: 18 frames over 0.567 s give 17 / 0.567 ≈ 30 FPS.
        double measuredFps = (frameCount - 1) * (double)Stopwatch.Frequency / (lastTimestamp - firstTimestamp);
        // The last read decides the size; if it left the Mat empty, the driver's reported size is
        // used.
        int width = warmup.Empty() ? Math.Max(0, (int)Math.Round(capture.Get(VideoCaptureProperties.FrameWidth))) : warmup.Cols;
        int height = warmup.Empty() ? Math.Max(0, (int)Math.Round(capture.Get(VideoCaptureProperties.FrameHeight))) : warmup.Rows;
        double reportedFps = NormalizeFps(capture.Get(VideoCaptureProperties.Fps));
        string fourCc = DecodeFourCc(capture.Get(VideoCaptureProperties.FourCC));
        string name = backend == VideoCaptureAPIs.MSMF ? "MSMF" : "DSHOW";

        // Each ratio is the relative error on one requested axis, taken as 0 when that axis was
        // not requested.
        double widthRatio = requestedWidth > 0 ? Math.Abs(width - requestedWidth) / (double)requestedWidth : 0;
        double heightRatio = requestedHeight > 0 ? Math.Abs(height - requestedHeight) / (double)requestedHeight : 0;
        // Within 10 % on every requested axis earns 25 minus 80 times the summed ratios, floored
        // at 0: 1280×720 requested and delivered scores 25, 1280×768 scores about 19.7, and
        // 640×480 scores -100.
        double resolutionScore = (requestedWidth <= 0 || widthRatio <= 0.10) && (requestedHeight <= 0 || heightRatio <= 0.10)
            ? Math.Max(0, 25d - (widthRatio + heightRatio) * 80d)
            : -100d;

        double targetFps = requestedFramesPerSecond > 0 ? requestedFramesPerSecond : measuredFps;
        // Speed is capped at 1.2 times the target and weighted by 2: with a 30 FPS target, 60
        // measured counts as min(60, 36) × 2 = 72.
        double speedScore = Math.Min(measuredFps, targetFps * 1.2d) * 2d;
        double formatScore = fourCc.Equals("MJPG", StringComparison.OrdinalIgnoreCase) ? 15d : 0d;
        // MJPG adds 15 and DirectShow adds 2; an exact 1280×720 MJPG match at 30 FPS on DirectShow
        // totals 25 + 60 + 15 + 2 = 102.
        double reliabilityScore = backend == VideoCaptureAPIs.DSHOW ? 2d : 0d;
        double totalScore = resolutionScore + speedScore + formatScore + reliabilityScore;

        return new BackendProbe(backend, name, fourCc, width, height, reportedFps, measuredFps, totalScore);
    }

    /// <summary>
    /// Returns an open capture or null; constructor exceptions and failed opens both dispose the
    /// object and yield null.
    /// </summary>
    private static VideoCapture? TryOpenCapture(int cameraIndex, VideoCaptureAPIs backend)
    {
        VideoCapture? capture = null;
        try
        {
            capture = new VideoCapture(cameraIndex, backend);
            if (capture.IsOpened())
                return capture;

            capture.Dispose();
            return null;
        }
        catch
        {
            capture?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Tries opening with parameters passed to the constructor, first with MJPEG and then without
    /// it, and only then opens plainly and sets properties afterwards.
    /// </summary>
    private static VideoCapture? TryOpenConfiguredCapture(
        int cameraIndex,
        VideoCaptureAPIs backend,
        int requestedWidth,
        int requestedHeight,
        double requestedFramesPerSecond)
    {
        int[][] openProfiles =
        {
            BuildOpenParameters(requestedWidth, requestedHeight, requestedFramesPerSecond, includeMjpeg: true),
            BuildOpenParameters(requestedWidth, requestedHeight, requestedFramesPerSecond, includeMjpeg: false),
        };

        // Pixel-format and capture-mode negotiation is backend/driver defined.
        // Try MJPEG first, then the same request without it, before falling
        // back to post-open property negotiation.
        foreach (int[] openProfile in openProfiles)
        {
            // Only the non-MJPEG profile can be empty, when no width, height or rate was
            // requested; it is skipped and the plain open below covers that case.
            if (openProfile.Length == 0)
                continue;

            VideoCapture? candidate = null;
            try
            {
                candidate = new VideoCapture(cameraIndex, backend, openProfile);
                if (candidate.IsOpened())
                {
                    // Ask drivers that support latency control to surrender
                    // stale frames instead of growing the internal buffer after
                    // contention or a lost focus event. Drivers which ignore the
                    // hint still run through the latest-frame swap in the capture loop.
                    candidate.Set(VideoCaptureProperties.BufferSize, 1);
                    return candidate;
                }
            }
            catch
            {
            }

            // A profile that threw or failed to open is disposed before the next profile is tried.
            candidate?.Dispose();
        }

        VideoCapture? opened = TryOpenCapture(cameraIndex, backend);
        if (opened is null)
            return null;

        // The plain open is returned even if the driver ignores the properties set here; the
        // probe's scoring then judges the result.
        ConfigureCapture(opened, requestedWidth, requestedHeight, requestedFramesPerSecond);
        return opened;
    }

    /// <summary>
    /// Builds the flat property-id and value pairs the VideoCapture constructor accepts; 1280, 720,
    /// 30 with MJPEG gives FourCC, MJPG, FrameWidth, 1280, FrameHeight, 720, Fps, 30.
    /// </summary>
    private static int[] BuildOpenParameters(
        int requestedWidth,
        int requestedHeight,
        double requestedFramesPerSecond,
        bool includeMjpeg)
    {
        List<int> parameters = new(10);

        if (includeMjpeg)
        {
            parameters.Add((int)VideoCaptureProperties.FourCC);
            parameters.Add(VideoWriter.FourCC('M', 'J', 'P', 'G'));
        }

        if (requestedWidth > 0)
        {
            parameters.Add((int)VideoCaptureProperties.FrameWidth);
            parameters.Add(requestedWidth);
        }

        if (requestedHeight > 0)
        {
            parameters.Add((int)VideoCaptureProperties.FrameHeight);
            parameters.Add(requestedHeight);
        }

        if (requestedFramesPerSecond > 0)
        {
            parameters.Add((int)VideoCaptureProperties.Fps);
            // The rate is rounded to an integer of at least 1, so 29.97 becomes 30 and 0.4 becomes
            // 1.
            parameters.Add(Math.Max(1, (int)Math.Round(requestedFramesPerSecond)));
        }

        return parameters.ToArray();
    }

    /// <summary>
    /// Set results are not checked; what the driver accepted is read back later through the capture
    /// properties.
    /// </summary>
    private static void ConfigureCapture(VideoCapture candidate, int requestedWidth, int requestedHeight, double requestedFramesPerSecond)
    {
        int mjpeg = VideoWriter.FourCC('M', 'J', 'P', 'G');
        candidate.Set(VideoCaptureProperties.FourCC, mjpeg);

        if (requestedWidth > 0)
            candidate.Set(VideoCaptureProperties.FrameWidth, requestedWidth);

        if (requestedHeight > 0)
            candidate.Set(VideoCaptureProperties.FrameHeight, requestedHeight);

        if (requestedFramesPerSecond > 0)
            candidate.Set(VideoCaptureProperties.Fps, requestedFramesPerSecond);

        // Repeat after the mode request because several kernel-stream drivers
        // reset the encoding or capture timing when the capture mode changes.
        candidate.Set(VideoCaptureProperties.FourCC, mjpeg);
        if (requestedFramesPerSecond > 0)
            candidate.Set(VideoCaptureProperties.Fps, requestedFramesPerSecond);

        candidate.Set(VideoCaptureProperties.BufferSize, 1);
    }

    /// <summary>
    /// The count check and Release are not atomic, so two callers can both release; the catch
    /// absorbs the one that would exceed the maximum of 1.
    /// </summary>
    private void SignalAnalysisFrame()
    {
        try
        {
            if (analysisFrameReady.CurrentCount == 0)
                analysisFrameReady.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Takes every available count without blocking, leaving the semaphore at zero.
    /// </summary>
    private void DrainAnalysisSignal()
    {
        while (analysisFrameReady.Wait(0))
        {
        }
    }

    /// <summary>
    /// Smooths with a weight of 0.08 on each new interval: a 30 FPS average and a 20 FPS interval
    /// give 30 × 0.92 + 20 × 0.08 = 29.2. Rates outside 0.5 to 500 are skipped, but the timestamp
    /// still advances.
    /// </summary>
    private void UpdateMeasuredCaptureFps(long timestamp)
    {
        lock (stateGate)
        {
            if (lastCaptureTicks > 0 && timestamp > lastCaptureTicks)
            {
                double fps = Stopwatch.Frequency / (double)(timestamp - lastCaptureTicks);
                if (fps > 0.5 && fps < 500)
                    measuredCaptureFramesPerSecond = measuredCaptureFramesPerSecond <= 0
                        ? fps
                        : measuredCaptureFramesPerSecond * 0.92 + fps * 0.08;
            }

            lastCaptureTicks = timestamp;
        }
    }

    /// <summary>
    /// Same scheme as the capture rate but weighted 0.1, so the analysis figure follows changes
    /// somewhat faster.
    /// </summary>
    private void UpdateMeasuredAnalysisFps(long timestamp)
    {
        lock (stateGate)
        {
            if (lastAnalysisTicks > 0 && timestamp > lastAnalysisTicks)
            {
                double fps = Stopwatch.Frequency / (double)(timestamp - lastAnalysisTicks);
                if (fps > 0.5 && fps < 500)
                    measuredAnalysisFramesPerSecond = measuredAnalysisFramesPerSecond <= 0
                        ? fps
                        : measuredAnalysisFramesPerSecond * 0.9 + fps * 0.1;
            }

            lastAnalysisTicks = timestamp;
        }
    }

    /// <summary>
    /// Turns 1-, 3- and 4-channel input into 3-channel BGR; any other channel count is copied
    /// unchanged.
    /// </summary>
    private static void NormalizeToBgr(Mat source, Mat destination)
    {
        int channels = source.Channels();

        if (channels == 3)
            source.CopyTo(destination);
        else if (channels == 1)
            Cv2.CvtColor(source, destination, ColorConversionCodes.GRAY2BGR);
        else if (channels == 4)
            Cv2.CvtColor(source, destination, ColorConversionCodes.BGRA2BGR);
        else
            source.CopyTo(destination);
    }

    /// <summary>
    /// Copies whole rows including any padding by using Step as the stride; checked arithmetic
    /// throws OverflowException instead of allocating a wrapped size. Freezing lets the bitmap be
    /// used on other threads.
    /// </summary>
    private static BitmapSource CreateBitmapSource(Mat bgrFrame)
    {
        int stride = checked((int)bgrFrame.Step());
        int byteCount = checked(stride * bgrFrame.Rows);
        byte[] buffer = new byte[byteCount];
        Marshal.Copy(bgrFrame.Data, buffer, 0, byteCount);

        BitmapSource bitmap = BitmapSource.Create(
            bgrFrame.Cols,
            bgrFrame.Rows,
            96,
            96,
            PixelFormats.Bgr24,
            null,
            buffer,
            stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Reads the four characters low byte first, so a code built with
    /// VideoWriter.FourCC('M','J','P','G') decodes to "MJPG"; unprintable bytes become '?'.
    /// </summary>
    private static string DecodeFourCc(double value)
    {
        int code = (int)Math.Round(value);
        if (code == 0)
            return "AUTO";

        Span<char> characters = stackalloc char[4];
        for (int index = 0; index < 4; index++)
        {
            char character = (char)((code >> (index * 8)) & 0xFF);
            characters[index] = character is >= ' ' and <= '~' ? character : '?';
        }

        string text = new(characters);
        // A zero code or one with no printable character is reported as "AUTO", the same label
        // used before any capture opens.
        return text.All(character => character == '?') ? "AUTO" : text;
    }

    /// <summary>
    /// Returns 0, meaning unknown, for NaN, infinity and anything not strictly between 0.5 and 500.
    /// </summary>
    private static double NormalizeFps(double fps)
    {
        return double.IsFinite(fps) && fps > 0.5 && fps < 500 ? fps : 0d;
    }

    /// <summary>
    /// One backend's probe result; Score orders the candidates and MeasuredFramesPerSecond breaks
    /// ties.
    /// </summary>
    private sealed record BackendProbe(
        VideoCaptureAPIs Api,
        string BackendName,
        string FourCc,
        int Width,
        int Height,
        double DriverFramesPerSecond,
        double MeasuredFramesPerSecond,
        double Score);

    /// <summary>
    /// The reopened winning capture with the values StartAsync copies into its state fields.
    /// </summary>
    private sealed record OpenedCapture(
        VideoCapture Capture,
        string BackendName,
        string FourCc,
        int Width,
        int Height,
        double DriverFramesPerSecond);

    /// <summary>
    /// Lists friendly names of video input devices through COM device enumeration so ProbeAsync can
    /// label indices.
    /// </summary>
    private static class DirectShowCameraNames
    {
        private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
        private static readonly Guid SystemDeviceEnumerator = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");

        [ComImport]
        [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICreateDevEnum
        {
            [PreserveSig]
            int CreateClassEnumerator(ref Guid deviceClass, out IEnumMoniker enumMoniker, int flags);
        }

        [ComImport]
        [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyBag
        {
            [PreserveSig]
            int Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] out object value, nint errorLog);
            [PreserveSig]
            int Write([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] ref object value);
        }

        // OpenCV maps iteration index to deviceName[index]; preserving every
        // enumerator position keeps this label list aligned with the indices
        // produced by VideoCapture(index, backend).

        public static IReadOnlyList<string> TryEnumerate()
        {
            // Returns an empty list when the enumerator cannot be created or fails; ProbeAsync
            // then falls back to numbered labels.
            List<string> result = new();
            object? devEnum = null;
            IEnumMoniker? enumMoniker = null;

            try
            {
                Type? enumType = Type.GetTypeFromCLSID(SystemDeviceEnumerator);
                if (enumType is null)
                    return result;

                devEnum = Activator.CreateInstance(enumType);
                if (devEnum is not ICreateDevEnum create)
                    return result;

                Guid category = VideoInputDeviceCategory;
                int hr = create.CreateClassEnumerator(ref category, out enumMoniker, 0);
                if (hr != 0 || enumMoniker is null)
                    return result;

                IMoniker[] monikers = new IMoniker[1];
                // Next returns 0 for each moniker fetched and any other value once the enumeration
                // is exhausted.
                while (enumMoniker.Next(1, monikers, nint.Zero) == 0)
                {
                    IMoniker moniker = monikers[0];
                    object? bag = null;

                    try
                    {
                        Guid propertyBagId = typeof(IPropertyBag).GUID;
                        moniker.BindToStorage(null!, null!, ref propertyBagId, out bag);

                        if (bag is IPropertyBag propertyBag)
                        {
                            hr = propertyBag.Read("FriendlyName", out object? value, nint.Zero);
                            if (hr == 0 && value is string name && !string.IsNullOrWhiteSpace(name))
                            {
                                result.Add(name.Trim());
                                // Leaving through continue still runs the finally block, which
                                // releases the property bag and moniker.
                                continue;
                            }
                        }

                        // A blank entry keeps this device's position, so later names stay matched
                        // to their indices.
                        result.Add(string.Empty);
                    }
                    catch
                    {
                        result.Add(string.Empty);
                    }
                    finally
                    {
                        if (bag is not null && Marshal.IsComObject(bag))
                            Marshal.FinalReleaseComObject(bag);
                        if (Marshal.IsComObject(moniker))
                            Marshal.FinalReleaseComObject(moniker);
                    }
                }
            }
            catch
            {
                // Any failure during enumeration discards the names gathered so far.
                result.Clear();
            }
            finally
            {
                if (enumMoniker is not null && Marshal.IsComObject(enumMoniker))
                    Marshal.FinalReleaseComObject(enumMoniker);
                if (devEnum is not null && Marshal.IsComObject(devEnum))
                    Marshal.FinalReleaseComObject(devEnum);
            }

            return result;
        }
    }

    /// <summary>
    /// Treats both disposing and disposed as disposed.
    /// </summary>
    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposeState) != 0, this);
    }

    /// <summary>
    /// Only the first call changes state from 0 to 1; it then blocks on lifecycleGate until any
    /// start or stop finishes and runs the stop synchronously.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.CompareExchange(ref disposeState, 1, 0) != 0)
            return;

        lifecycleGate.Wait();
        try
        {
            StopCoreAsync().GetAwaiter().GetResult();
            // Marks the service fully disposed only after the cameras and frame buffers have been
            // released.
            Volatile.Write(ref disposeState, 2);
        }
        finally
        {
            lifecycleGate.Release();
        }
    }
}
