/*
 * Measures whether a chosen number of virtual lasers can be fed at the configured hardware frame
 * rate over a network link, and returns a verdict with the figures behind it. RunAsync copies the
 * settings and picks source profiles, which are either the active profiles whose addresses are
 * currently connected or the configured active ones. It builds a 50-slot simulation setup from
 * them and calibrates a contour count so that one frame lands near a target point count. It then
 * composes and encodes frames for all virtual lasers in a paced loop, times one separate
 * high-contour frame, and combines the cycle timings with a modelled link load to reach the
 * verdict. The helpers share no state and only pass copies and computed values back to RunAsync.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CALDEVIK.LumaxBridge.Protocol;
using LorriVel.Hardware;
using LorriVel.Models;

namespace LorriVel.Services;

internal sealed class NetworkSimulationService
{
    /// <summary>
    /// Bytes per point in the link-load model, and also added as a fixed amount to every encoded
    /// frame size in EncodeFrameSize.
    /// </summary>
    private const int NativePointBytes = 20;
    /// <summary>
    /// Multiplier for protocol overhead on top of raw point data, so 1.20 adds 20 percent.
    /// </summary>
    private const double NetworkOverheadFactor = 1.20;
    /// <summary>
    /// Share of a budget treated as usable for stable operation: 80 percent of the link or of the
    /// cycle time.
    /// </summary>
    private const double StableReserveFactor = 0.80;

    /// <summary>
    /// Runs the whole measurement on a thread-pool task. Cancellation is checked throughout the
    /// loops and also cancels the pacing delays. Progress goes from 0 through at most 92 during the
    /// measured run, then 94, 98 and 100.
    /// </summary>
    internal async Task<NetworkSimulationResult> RunAsync(
        MiniPlayerSettings sourceSettings,
        IReadOnlyList<string> connectedAddresses,
        NetworkSimulationOptions options,
        IProgress<NetworkSimulationProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Copies are taken before Task.Run, so the background work reads its own settings objects
        // and address array rather than the caller's live collections.
        var settingsSnapshot = SnapshotSettings(sourceSettings);
        var connectedSnapshot = connectedAddresses.ToArray();

        return await Task.Run(async () =>
        {
            // Inputs are clamped to 1–50 lasers, 3–30 seconds and 10–60 frames per second. At 30
            // fps, targetCycleMs is about 33.33 ms.
            var laserCount = Math.Clamp(options.LaserCount, 1, 50);
            var durationSeconds = Math.Clamp(options.DurationSeconds, 3, 30);
            var frameRate = Math.Clamp(settingsSnapshot.HardwareFrameRate, 10, 60);
            var targetCycleMs = 1000.0 / frameRate;
            var selectedSources = SelectSourceProfiles(
                settingsSnapshot,
                connectedSnapshot,
                out var usedConnectedProfiles);
            var averageProfile = BuildAverageProfile(selectedSources);
            // Connected profiles are used one-to-one for the first slots only when live
            // connections matched. For example, with 3 live profiles and 12 lasers, 3 slots are
            // individual and 9 use the average profile.
            var individualProfileCount = usedConnectedProfiles ? Math.Min(selectedSources.Count, laserCount) : 0;
            var averagedVirtualProfileCount = laserCount - individualProfileCount;
            var simulationSettings = BuildSimulationSettings(
                settingsSnapshot,
                selectedSources,
                averageProfile,
                laserCount,
                usedConnectedProfiles);
            // Example: an average of 30000 pps at 30 fps gives 1000 scanner points per cycle.
            // Times 1.35 rounded up, that is 1350 target points, which falls inside the 256–9744
            // clamp.
            var averagePps = (int)Math.Round(selectedSources.Average(p => p.ScannerPps));
            var scannerPointsPerCycle = (double)averagePps / frameRate;
            var targetPointsPerLaser = Math.Clamp((int)Math.Ceiling(scannerPointsPerCycle * 1.35), 256, 9744);
            // A positive option overrides detection. Otherwise the adapter speed is detected, and
            // if that yields 0, a 1000 Mbps link is assumed.
            var selectedLinkMbps = options.LinkMegabitsPerSecond > 0
                ? Math.Clamp(options.LinkMegabitsPerSecond, 1.0, 100000.0)
                : DetectLinkMegabitsPerSecond(connectedSnapshot);
            if (selectedLinkMbps <= 0)
            {
                selectedLinkMbps = 1000.0;
            }
            var composer = new HardwareFrameComposer();
            progress?.Report(new NetworkSimulationProgress(0,
                $"Realistische Dauerlast wird auf etwa {targetPointsPerLaser:N0} Punkte/Laser kalibriert …"));
            // The calibrated contour count is reused for every measured cycle, so each virtual
            // laser's frame stays near targetPointsPerLaser.
            var realisticContourCount = FindContourCount(
                composer,
                simulationSettings,
                targetPointsPerLaser,
                cancellationToken,
                out var calibratedFrame);
            // FindContourCount always leaves a frame in calibratedFrame, because its search loop
            // runs at least once and the first probe always beats the int.MaxValue starting
            // distance.
            var calibratedPointsPerLaser = calibratedFrame!.Points.Length;
            // Capacity allows for one timing per expected frame over the whole duration, plus a
            // small margin.
            var realisticCycleTimes = new List<double>(durationSeconds * frameRate + 8);
            long totalSerializedBytes = 0;
            long totalPoints = 0;
            long completedCycles = 0;
            long missedCycles = 0;
            // int.MaxValue works as a "no frame seen" marker, and it is reported as 0 if no frame
            // was counted.
            var minimumPoints = int.MaxValue;
            var maximumPoints = 0;
            long checksum = 0;

            // The composer is reset here, as it is before each calibration probe, so the measured
            // run starts from the same reset state.
            composer.ResetEightDegreeState();

            // Diese Einzelmessung darf nicht in der stabilen Zyklusauswertung landen.
            var warmupFrame = composer.ComposeNetworkStress(simulationSettings, 1, realisticContourCount, cancellationToken).FirstOrDefault()
                ?? throw new InvalidOperationException("Das virtuelle Dauerlast-Testbild konnte nicht erzeugt werden.");
            // The warm-up encoding only feeds the checksum. Its size goes into no byte or point
            // total.
            EncodeFrameSize(warmupFrame, ref checksum);

            // The loop is bounded by wall-clock time, including the pacing delays, so the cycle
            // count is roughly durationSeconds times frameRate when cycles are fast.
            var totalWatch = Stopwatch.StartNew();
            long nextProgressTick = 0;
            const int extremeContourCount = 160;
            while (totalWatch.Elapsed.TotalSeconds < durationSeconds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var cycleStart = Stopwatch.GetTimestamp();
                long cycleBytes = 0;
                long cyclePoints = 0;
                var virtualFrames = composer.ComposeNetworkStress(
                    simulationSettings, laserCount, realisticContourCount, cancellationToken);
                // A short result aborts the run rather than producing a throughput figure with
                // fewer lasers than requested.
                if (virtualFrames.Count != laserCount)
                {
                    throw new InvalidOperationException(
                        $"Es wurden nur {virtualFrames.Count} von {laserCount} virtuellen Ausgängen berechnet.");
                }
                foreach (var frame in virtualFrames)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var pointCount = frame.Points.Length;
                    minimumPoints = Math.Min(minimumPoints, pointCount);
                    maximumPoints = Math.Max(maximumPoints, pointCount);
                    cyclePoints += pointCount;
                    cycleBytes += EncodeFrameSize(frame, ref checksum);
                }
                // Cycle time is taken before the pacing delay, so it covers only composing and
                // encoding. A cycle slower than the target period counts as missed.
                var cycleMs = Stopwatch.GetElapsedTime(cycleStart).TotalMilliseconds;
                realisticCycleTimes.Add(cycleMs);
                completedCycles++;
                totalSerializedBytes += cycleBytes;
                totalPoints += cyclePoints;
                if (cycleMs > targetCycleMs)
                {
                    missedCycles++;
                }

                var elapsedMs = totalWatch.ElapsedMilliseconds;
                // Progress is reported at most about every 200 ms of elapsed time, scaled so the
                // measured run ends at 92 percent.
                if (elapsedMs >= nextProgressTick)
                {
                    nextProgressTick = elapsedMs + 200;
                    var percent = Math.Clamp((int)Math.Round(
                        totalWatch.Elapsed.TotalSeconds / durationSeconds * 92.0), 0, 92);
                    var pointsPerLaser = laserCount <= 0 ? 0 : cyclePoints / laserCount;
                    progress?.Report(new NetworkSimulationProgress(percent,
                        $"{laserCount} virtuelle Laser · Dauerlast {pointsPerLaser:N0} Punkte/Laser · Zyklus {cycleMs:N1} ms"));
                }

                // The rest of the target period is slept when more than 1 ms is left. Otherwise
                // the loop only yields, so an overloaded run keeps cycling back to back.
                var remainingMs = targetCycleMs - cycleMs;
                if (remainingMs > 1.0)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(remainingMs), cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await Task.Yield();
                }
            }
            totalWatch.Stop();

            // This guard throws when no timing was recorded, so the later Average, indexing and
            // percentile calls always have at least one value.
            if (realisticCycleTimes.Count == 0)
            {
                throw new InvalidOperationException("Die Netzwerksimulation hat keinen vollständigen Testzyklus erreicht.");
            }

            progress?.Report(new NetworkSimulationProgress(94,
                "Separater 10.000-Punkte-Extremstoß wird einmalig gemessen …"));

            // Der Extremstoß ist nicht Teil der Dauerlast und wird nur einmal als Einzelbild gemessen.
            composer.ResetEightDegreeState();
            // The single high-load frame uses extremeContourCount, which equals the upper bound of
            // the calibration search. It is timed once and reported per laser, and it does not
            // affect the cycle statistics or the verdict.
            var extremeStart = Stopwatch.GetTimestamp();
            var extremeFrames = composer.ComposeNetworkStress(
                simulationSettings, laserCount, extremeContourCount, cancellationToken);
            long extremeBytes = 0;
            long extremePoints = 0;
            foreach (var frame in extremeFrames)
            {
                extremePoints += frame.Points.Length;
                extremeBytes += EncodeFrameSize(frame, ref checksum);
            }
            var extremeFrameMs = Stopwatch.GetElapsedTime(extremeStart).TotalMilliseconds;
            var extremePointsPerLaser = (double)extremePoints / Math.Max(1, extremeFrames.Count);
            progress?.Report(new NetworkSimulationProgress(98, "Auswertung wird erstellt …"));

            // Sorting is required because Percentile and the max lookup with ^1 both assume
            // ascending order.
            realisticCycleTimes.Sort();
            var avg = realisticCycleTimes.Average();
            var p95 = Percentile(realisticCycleTimes, 0.95);
            var max = realisticCycleTimes[^1];
            var missedPercent = completedCycles <= 0 ? 0.0 : missedCycles * 100.0 / completedCycles;
            var elapsedSeconds = Math.Max(0.001, totalWatch.Elapsed.TotalSeconds);
            // measuredMbps divides by wall-clock seconds, so it includes the idle pacing time.
            // reportedMbps scales the average bytes per cycle by the nominal frame rate, so a run
            // that missed cycles still reports the rate the full frame rate would need.
            var measuredMbps = totalSerializedBytes * 8.0 / elapsedSeconds / 1_000_000.0;
            var reportedMbps = (double)totalSerializedBytes / Math.Max(1L, completedCycles)
                               * frameRate * 8.0 / 1_000_000.0;
            var averageMeasuredPoints = (double)totalPoints / Math.Max(1L, completedCycles * laserCount);

            // Ein Paketverlust verursacht beim gewählten Transport eine Neuübertragung.
            // Deshalb wird nicht die bloße Rohbitrate, sondern die erwartete belegte Leitungsdauer bewertet.
            var lossFraction = Math.Clamp(options.PacketLossPercent / 100.0, 0.0, 0.90);
            // Example: 10 percent loss gives 1/0.9, about 1.11 times the line time. At the 90
            // percent clamp the multiplier is fixed at 10.
            var retransmissionMultiplier = lossFraction >= 0.90 ? 10.0 : 1.0 / Math.Max(0.10, 1.0 - lossFraction);
            // The link model uses scanner pps rather than measured frames. Example: 30000 pps × 20
            // bytes × 8 = 4.8 Mbit/s, × 1.2 = 5.76, × 1.11 = 6.4 Mbit/s per laser. Ten lasers then
            // need 64 Mbit/s, which is 6.4 percent of a 1000 Mbps link.
            var protocolPayloadMbps = averagePps * NativePointBytes * 8.0 * laserCount
                                      * NetworkOverheadFactor * retransmissionMultiplier / 1_000_000.0;
            var linkLoadPercent = protocolPayloadMbps / selectedLinkMbps * 100.0;
            var perLaserMbps = averagePps * NativePointBytes * 8.0
                               * NetworkOverheadFactor * retransmissionMultiplier / 1_000_000.0;
            // With the figures above, 1000 × 0.8 / 6.4 = 125, which is clamped to 50 lasers.
            var linkCapacityLasers = perLaserMbps <= 0
                ? 50
                : Math.Clamp((int)Math.Floor(selectedLinkMbps * StableReserveFactor / perLaserMbps), 0, 50);
            // This scales processing time linearly with laser count. Example: 10 lasers, a 33.33
            // ms cycle and a 5 ms p95 give 10 × 33.33 × 0.8 / 5 ≈ 53, which is clamped to 50.
            var processingCapacityLasers = p95 <= 0.001
                ? 50
                : Math.Clamp((int)Math.Floor(laserCount * targetCycleMs * StableReserveFactor / p95), 0, 50);
            var maxStableLasers = Math.Min(50, Math.Min(processingCapacityLasers, linkCapacityLasers));

            // Scanzeit eines durchschnittlichen Bildes in Millisekunden bei der mittleren Scanrate.
            var frameScanMs = averageMeasuredPoints / Math.Max(1000, averagePps) * 1000.0;
            // Negative latency or jitter options count as 0. Example: 1350 points at 30000 pps
            // scan in 45 ms, and minus 20 ms latency and 5 ms jitter that leaves 20 ms.
            var totalBudgetMs = Math.Max(0, options.LatencyMilliseconds)
                                + Math.Max(0, options.JitterMilliseconds);
            var worstCaseRemainingMs = frameScanMs - totalBudgetMs;

            // Stable cycles need p95 within 80 percent of the frame period and at most 1 percent
            // missed. Tight allows the full period and up to 10 percent missed.
            var reserve = targetCycleMs * StableReserveFactor;
            var stableRealisticCycles = p95 <= reserve && missedPercent <= 1.0;
            var tightRealisticCycles = p95 <= targetCycleMs && missedPercent <= 10.0;
            var stableLink = linkLoadPercent <= 70.0;
            var acceptableLink = linkLoadPercent <= 90.0;
            var worstCaseWithinBudget = worstCaseRemainingMs > 0;

            // Stable needs all three stable conditions. Tight accepts up to 90 percent link load
            // and a budget overrun smaller than one frame period. Anything else is Overloaded.
            var verdict = stableRealisticCycles && stableLink && worstCaseWithinBudget
                ? NetworkSimulationVerdict.Stable
                : tightRealisticCycles && acceptableLink && worstCaseRemainingMs > -targetCycleMs
                    ? NetworkSimulationVerdict.Tight
                    : NetworkSimulationVerdict.Overloaded;

            // Verhindert nur, dass die reine Größenprüfung wegoptimiert wird.
            GC.KeepAlive(checksum);
            // extremeBytes is computed but not part of the result, so it is kept alive alongside
            // the checksum.
            GC.KeepAlive(extremeBytes);
            progress?.Report(new NetworkSimulationProgress(100, "Simulation abgeschlossen."));

            return new NetworkSimulationResult(
                verdict,
                laserCount,
                durationSeconds,
                frameRate,
                selectedSources.Count,
                usedConnectedProfiles,
                individualProfileCount,
                averagedVirtualProfileCount,
                averagePps,
                scannerPointsPerCycle,
                targetPointsPerLaser,
                calibratedPointsPerLaser,
                realisticContourCount,
                minimumPoints == int.MaxValue ? 0 : minimumPoints,
                maximumPoints,
                averageMeasuredPoints,
                avg,
                p95,
                max,
                missedPercent,
                measuredMbps,
                reportedMbps,
                protocolPayloadMbps,
                selectedLinkMbps,
                linkLoadPercent,
                frameScanMs,
                worstCaseRemainingMs,
                processingCapacityLasers,
                linkCapacityLasers,
                maxStableLasers,
                extremePointsPerLaser,
                extremeFrameMs,
                options.LatencyMilliseconds,
                options.JitterMilliseconds,
                options.PacketLossPercent);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Binary search over 1–160 contours for the count whose single-laser frame point count is
    /// closest to targetPoints. It relies on point count growing with contour count. An exact hit
    /// stops early, and otherwise the closest probe seen wins. Example with target 1350: the first
    /// probe is 80; if that frame is too large, the search continues in 1–79, and so on.
    /// </summary>
    private static int FindContourCount(
        HardwareFrameComposer composer,
        MiniPlayerSettings settings,
        int targetPoints,
        CancellationToken token,
        out HardwareLaserFrame? bestFrame)
    {
        var low = 1;
        var high = 160;
        var best = 1;
        var bestDistance = int.MaxValue;
        bestFrame = null;
        while (low <= high)
        {
            token.ThrowIfCancellationRequested();
            var mid = low + (high - low) / 2;
            // The composer is reset before every probe so that each trial starts from the same
            // state and the probes can be compared.
            composer.ResetEightDegreeState();
            var frame = composer.ComposeNetworkStress(settings, 1, mid, token).FirstOrDefault()
                ?? throw new InvalidOperationException("Das virtuelle Dauerlast-Testbild konnte nicht kalibriert werden.");
            // Ties in distance keep the earlier probe, because only a strictly smaller distance
            // replaces the best.
            var distance = Math.Abs(frame.Points.Length - targetPoints);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = mid;
                bestFrame = frame;
            }
            if (frame.Points.Length < targetPoints)
            {
                low = mid + 1;
            }
            else if (frame.Points.Length > targetPoints)
            {
                high = mid - 1;
            }
            else
            {
                break;
            }
        }

        bestFrame ??= composer.ComposeNetworkStress(settings, 1, best, token).First();
        return best;
    }

    /// <summary>
    /// Encodes the frame with the bridge protocol and returns its size plus the fixed
    /// NativePointBytes. The checksum mixes the first byte, the last byte and the length of the
    /// encoding, and an empty encoding leaves it unchanged.
    /// </summary>
    private static long EncodeFrameSize(HardwareLaserFrame frame, ref long checksum)
    {
        var encoded = LumaxBridgeProtocol.EncodeFrame(new BridgeFrameMessage(
            frame.LaserId, frame.Address, frame.DeviceKind, frame.ScannerPps, frame.Points, 0));
        if (encoded.Length > 0)
        {
            checksum = checksum * 31 + encoded[0] + encoded[^1] + encoded.Length;
        }
        return NativePointBytes + encoded.Length;
    }

    /// <summary>
    /// Returns, in order of preference: the active, addressed profiles whose normalized address
    /// matches a connected address, ignoring case; then all active, addressed profiles; then the
    /// first profile. The out flag is true only in the first case.
    /// </summary>
    private static IReadOnlyList<LaserOutputConfig> SelectSourceProfiles(
        MiniPlayerSettings settings,
        IReadOnlyList<string> connectedAddresses,
        out bool usedConnectedProfiles)
    {
        // Blank normalized addresses are dropped, so an empty identity can never match a profile.
        var normalizedConnected = connectedAddresses
            .Select(DacAddressUtility.NormalizeIdentity)
            .Where(address => !string.IsNullOrWhiteSpace(address))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var live = settings.Lasers
            .Where(profile => profile.Active && !string.IsNullOrWhiteSpace(profile.Address))
            .Where(profile => normalizedConnected.Any(address =>
                string.Equals(
                    address,
                    DacAddressUtility.NormalizeIdentity(profile.Address),
                    StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        if (live.Length > 0)
        {
            usedConnectedProfiles = true;
            return live;
        }

        var configured = settings.Lasers
            .Where(profile => profile.Active && !string.IsNullOrWhiteSpace(profile.Address))
            .ToArray();
        if (configured.Length > 0)
        {
            usedConnectedProfiles = false;
            return configured;
        }

        // Die Simulation darf auch ohne angeschlossene oder konfigurierte DACs laufen.
        // Dann dient das erste Profil als Vorlage.
        usedConnectedProfiles = false;
        // settings here is always a snapshot padded to 50 entries, so index 0 exists even when the
        // original settings had no lasers.
        return [settings.Lasers[0]];
    }

    /// <summary>
    /// Copies the settings into new objects: the scalar fields, a copy of the safety configuration,
    /// and up to 50 laser profiles renumbered 1..n that keep their Active flag. Inactive
    /// placeholders then pad the list to exactly 50.
    /// </summary>
    private static MiniPlayerSettings SnapshotSettings(MiniPlayerSettings source)
    {
        var copy = new MiniPlayerSettings
        {
            PreviewFps = source.PreviewFps,
            AutoOpenLastShow = source.AutoOpenLastShow,
            LastShowFile = source.LastShowFile,
            NetworkWarningPercent = source.NetworkWarningPercent,
            NetworkCriticalPercent = source.NetworkCriticalPercent,
            PlayOutputDelaySeconds = source.PlayOutputDelaySeconds,
            HardwareFrameRate = source.HardwareFrameRate,
            CalibrationBrightness = source.CalibrationBrightness,
            GlobalZoomPercent = source.GlobalZoomPercent,
            Safety = CloneSafety(source.Safety),
            Lasers = []
        };
        var simulatedProfileCount = Math.Min(50, source.Lasers.Count);
        for (var i = 0; i < simulatedProfileCount; i++)
        {
            var profile = CloneProfile(source.Lasers[i], i + 1);
            profile.Active = source.Lasers[i].Active;
            copy.Lasers.Add(profile);
        }
        while (copy.Lasers.Count < 50)
        {
            var id = copy.Lasers.Count + 1;
            copy.Lasers.Add(new LaserOutputConfig
            {
                LaserId = id,
                DisplayName = $"Laser {id}",
                Active = false
            });
        }
        return copy;
    }

    /// <summary>
    /// Always produces exactly 50 profiles. The first laserCount are active with addresses SIM-01,
    /// SIM-02 and so on, and the rest are inactive with an empty address. Active slots below
    /// individualCount clone the matching source profile, and the others clone the average profile.
    /// </summary>
    private static MiniPlayerSettings BuildSimulationSettings(
        MiniPlayerSettings source,
        IReadOnlyList<LaserOutputConfig> sourceProfiles,
        LaserOutputConfig average,
        int laserCount,
        bool useConnectedProfilesIndividually)
    {
        var result = new MiniPlayerSettings
        {
            PreviewFps = source.PreviewFps,
            HardwareFrameRate = source.HardwareFrameRate,
            GlobalZoomPercent = source.GlobalZoomPercent,
            Safety = CloneSafety(source.Safety),
            Lasers = []
        };

        var individualCount = useConnectedProfilesIndividually
            ? Math.Min(sourceProfiles.Count, laserCount)
            : 0;

        for (var i = 0; i < 50; i++)
        {
            var laserId = i + 1;
            var active = i < laserCount;
            var individual = active && i < individualCount;
            var template = individual ? sourceProfiles[i] : average;
            var clone = CloneProfile(template, laserId);
            clone.Active = active;
            clone.Address = active ? $"SIM-{laserId:00}" : string.Empty;
            clone.DisplayName = individual
                ? $"Angeschlossenes Profil {template.LaserId} (virtuell)"
                : $"Mittelwert-Profil {laserId} (virtuell)";
            result.Lasers.Add(clone);
        }
        return result;
    }

    /// <summary>
    /// Combines the source profiles into one: the most frequent device kind, compared without
    /// regard to case (a fixed default when none is set), averaged numeric fields, majority
    /// mirroring, and any-of for the boolean protections. Callers pass a non-empty list, which the
    /// Average calls need.
    /// </summary>
    private static LaserOutputConfig BuildAverageProfile(IReadOnlyList<LaserOutputConfig> profiles)
    {
        // When two groups have the same count, the stable descending sort keeps the kind that
        // appears first in the source list.
        var deviceKind = profiles
            .Select(profile => profile.DeviceKind?.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .GroupBy(value => value!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .Select(group => group.Key)
            .FirstOrDefault() ?? "ShowNET";

        return new LaserOutputConfig
        {
            Active = true,
            LaserId = 1,
            DisplayName = "Virtuelles Mittelprofil",
            DeviceKind = deviceKind,
            DeviceName = "Netzwerksimulation",
            Address = "SIM-01",
            PowerWatts = profiles.Average(profile => profile.PowerWatts),
            // Spiegelungen folgen der Mehrheit der Quellprofile.
            MirrorX = profiles.Count(profile => profile.MirrorX) * 2 >= profiles.Count,
            MirrorY = profiles.Count(profile => profile.MirrorY) * 2 >= profiles.Count,
            CloneSourceId = 0,
            CloneMirrorX = false,
            CloneMirrorY = false,
            ScannerPps = (int)Math.Round(profiles.Average(profile => profile.ScannerPps)),
            ScanAngleLimit8Degrees = profiles.Any(profile => profile.ScanAngleLimit8Degrees),
            SinglePointProtection = profiles.Any(profile => profile.SinglePointProtection),
            ActiveHardwareColorProfile = 1,
            Brightness = profiles.Average(EffectiveBrightness),
            RedGain = profiles.Average(EffectiveRed),
            GreenGain = profiles.Average(EffectiveGreen),
            BlueGain = profiles.Average(EffectiveBlue),
            Brightness2 = profiles.Average(profile => profile.Brightness2),
            RedGain2 = profiles.Average(profile => profile.RedGain2),
            GreenGain2 = profiles.Average(profile => profile.GreenGain2),
            BlueGain2 = profiles.Average(profile => profile.BlueGain2),
            Brightness3 = profiles.Average(profile => profile.Brightness3),
            RedGain3 = profiles.Average(profile => profile.RedGain3),
            GreenGain3 = profiles.Average(profile => profile.GreenGain3),
            BlueGain3 = profiles.Average(profile => profile.BlueGain3),
            RoomX = profiles.Average(profile => profile.RoomX),
            RoomY = profiles.Average(profile => profile.RoomY),
            RoomZ = profiles.Average(profile => profile.RoomZ),
            AimOffsetX = profiles.Average(profile => profile.AimOffsetX),
            AimOffsetY = profiles.Average(profile => profile.AimOffsetY),
            HasMechanicalAim = profiles.Any(profile => profile.HasMechanicalAim),
            MechanicalYaw = profiles.Average(profile => profile.MechanicalYaw),
            MechanicalPitch = profiles.Average(profile => profile.MechanicalPitch),
            KeystoneOffsetX = profiles.Average(profile => profile.KeystoneOffsetX),
            KeystoneOffsetY = profiles.Average(profile => profile.KeystoneOffsetY),
            KeystoneScaleX = profiles.Average(profile => profile.KeystoneScaleX),
            KeystoneScaleY = profiles.Average(profile => profile.KeystoneScaleY),
            KeystoneTopLeftX = profiles.Average(profile => profile.KeystoneTopLeftX),
            KeystoneTopLeftY = profiles.Average(profile => profile.KeystoneTopLeftY),
            KeystoneTopRightX = profiles.Average(profile => profile.KeystoneTopRightX),
            KeystoneTopRightY = profiles.Average(profile => profile.KeystoneTopRightY),
            KeystoneBottomLeftX = profiles.Average(profile => profile.KeystoneBottomLeftX),
            KeystoneBottomLeftY = profiles.Average(profile => profile.KeystoneBottomLeftY),
            KeystoneBottomRightX = profiles.Average(profile => profile.KeystoneBottomRightX),
            KeystoneBottomRightY = profiles.Average(profile => profile.KeystoneBottomRightY)
        };
    }

    /// <summary>
    /// Copies every listed field, but resets the clone-source link and clone mirroring and sets
    /// Active to true. Callers overwrite Active, and in the simulation build they also overwrite
    /// Address and DisplayName.
    /// </summary>
    private static LaserOutputConfig CloneProfile(LaserOutputConfig source, int laserId) => new()
    {
        Active = true,
        LaserId = laserId,
        DisplayName = source.DisplayName,
        DeviceKind = source.DeviceKind,
        DeviceName = source.DeviceName,
        Address = source.Address,
        PowerWatts = source.PowerWatts,
        MirrorX = source.MirrorX,
        MirrorY = source.MirrorY,
        CloneSourceId = 0,
        CloneMirrorX = false,
        CloneMirrorY = false,
        ScannerPps = source.ScannerPps,
        ScanAngleLimit8Degrees = source.ScanAngleLimit8Degrees,
        SinglePointProtection = source.SinglePointProtection,
        ActiveHardwareColorProfile = source.ActiveHardwareColorProfile,
        Brightness = source.Brightness,
        RedGain = source.RedGain,
        GreenGain = source.GreenGain,
        BlueGain = source.BlueGain,
        Brightness2 = source.Brightness2,
        RedGain2 = source.RedGain2,
        GreenGain2 = source.GreenGain2,
        BlueGain2 = source.BlueGain2,
        Brightness3 = source.Brightness3,
        RedGain3 = source.RedGain3,
        GreenGain3 = source.GreenGain3,
        BlueGain3 = source.BlueGain3,
        RoomX = source.RoomX,
        RoomY = source.RoomY,
        RoomZ = source.RoomZ,
        AimOffsetX = source.AimOffsetX,
        AimOffsetY = source.AimOffsetY,
        HasMechanicalAim = source.HasMechanicalAim,
        MechanicalYaw = source.MechanicalYaw,
        MechanicalPitch = source.MechanicalPitch,
        KeystoneOffsetX = source.KeystoneOffsetX,
        KeystoneOffsetY = source.KeystoneOffsetY,
        KeystoneScaleX = source.KeystoneScaleX,
        KeystoneScaleY = source.KeystoneScaleY,
        KeystoneTopLeftX = source.KeystoneTopLeftX,
        KeystoneTopLeftY = source.KeystoneTopLeftY,
        KeystoneTopRightX = source.KeystoneTopRightX,
        KeystoneTopRightY = source.KeystoneTopRightY,
        KeystoneBottomLeftX = source.KeystoneBottomLeftX,
        KeystoneBottomLeftY = source.KeystoneBottomLeftY,
        KeystoneBottomRightX = source.KeystoneBottomRightX,
        KeystoneBottomRightY = source.KeystoneBottomRightY
    };

    /// <summary>
    /// Copies the safety configuration zone by zone into new zone objects, so edits to the copy do
    /// not reach the source zone objects.
    /// </summary>
    private static SafetyConfiguration CloneSafety(SafetyConfiguration source)
    {
        var copy = new SafetyConfiguration
        {
            Mode = source.Mode,
            DimStrength = source.DimStrength,
            Zones = []
        };
        foreach (var zone in source.Zones)
        {
            copy.Zones.Add(new SafetyZoneConfig
            {
                Index = zone.Index,
                Visible = zone.Visible,
                X = zone.X,
                Y = zone.Y,
                Width = zone.Width,
                Height = zone.Height,
                Yaw = zone.Yaw,
                OffsetZ = zone.OffsetZ,
                Mode = zone.Mode,
                DimStrength = zone.DimStrength
            });
        }
        return copy;
    }

    /// <summary>
    /// Picks the brightness of the active color profile. Values 2 and 3 select those slots, and any
    /// other value, including 1 and 0, selects the first slot. The three colour helpers below
    /// follow the same rule.
    /// </summary>
    private static double EffectiveBrightness(LaserOutputConfig profile) => profile.ActiveHardwareColorProfile switch
    {
        2 => profile.Brightness2,
        3 => profile.Brightness3,
        _ => profile.Brightness
    };
    private static double EffectiveRed(LaserOutputConfig profile) => profile.ActiveHardwareColorProfile switch
    {
        2 => profile.RedGain2,
        3 => profile.RedGain3,
        _ => profile.RedGain
    };
    private static double EffectiveGreen(LaserOutputConfig profile) => profile.ActiveHardwareColorProfile switch
    {
        2 => profile.GreenGain2,
        3 => profile.GreenGain3,
        _ => profile.GreenGain
    };
    private static double EffectiveBlue(LaserOutputConfig profile) => profile.ActiveHardwareColorProfile switch
    {
        2 => profile.BlueGain2,
        3 => profile.BlueGain3,
        _ => profile.BlueGain
    };

    /// <summary>
    /// Returns link speed in Mbps. An up, non-loopback adapter with an IPv4 address in the same /24
    /// as a DAC host is preferred, choosing the fastest such adapter. Otherwise the fastest up,
    /// non-loopback adapter is used. It returns 0 when nothing reports a speed.
    /// </summary>
    private static double DetectLinkMegabitsPerSecond(IReadOnlyList<string> connectedAddresses)
    {
        // Addresses without a parsable IP host are dropped. IPv6 hosts pass the parse but never
        // match, because the subnet test requires four dotted parts.
        var remoteHosts = connectedAddresses
            .Select(address => DacAddressUtility.TryGetNetworkHost(address, out var host) ? host : string.Empty)
            .Where(host => System.Net.IPAddress.TryParse(host, out _))
            .ToArray();
        long matchedSpeed = 0;
        long fastestSpeed = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }
            // Speed is in bits per second. Negative values become 0, and the adapter still counts
            // toward fastestSpeed even if probing its addresses throws below.
            var speed = Math.Max(0L, nic.Speed);
            fastestSpeed = Math.Max(fastestSpeed, speed);
            try
            {
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    var local = unicast.Address.ToString();
                    if (remoteHosts.Any(target => SameIpv4Subnet24(local, target)))
                    {
                        matchedSpeed = Math.Max(matchedSpeed, speed);
                    }
                }
            }
            catch
            {
                // Ein fehlgeschlagenes Adapter-Probing darf die Simulation nicht blockieren.
            }
        }
        var selected = matchedSpeed > 0 ? matchedSpeed : fastestSpeed;
        return selected > 0 ? selected / 1_000_000.0 : 0.0;
    }

    private static bool SameIpv4Subnet24(string left, string right)
    {
        var a = left.Split('.');
        var b = right.Split('.');
        return a.Length == 4 && b.Length == 4 &&
               string.Equals(a[0], b[0], StringComparison.Ordinal) &&
               string.Equals(a[1], b[1], StringComparison.Ordinal) &&
               string.Equals(a[2], b[2], StringComparison.Ordinal);
    }

    /// <summary>
    /// Linear interpolation between sorted neighbours, returning 0 for an empty list. Example: with
    /// 20 values at 0.95, the index is 18.05, which gives element 18 plus 5 percent of the gap to
    /// element 19.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sortedValues, double percentile)
    {
        if (sortedValues.Count == 0)
        {
            return 0;
        }
        var index = Math.Clamp(percentile, 0.0, 1.0) * (sortedValues.Count - 1);
        var lower = (int)Math.Floor(index);
        var upper = Math.Min(sortedValues.Count - 1, lower + 1);
        var fraction = index - lower;
        return sortedValues[lower] + (sortedValues[upper] - sortedValues[lower]) * fraction;
    }
}
