/*
 * Measures ICMP echo round-trip times to networked laser outputs and turns them into one shared
 * release time, so frames for several outputs are handed over staggered by each path's estimated
 * one-way latency. MeasureAsync keeps active lasers whose address is in the connected set and runs
 * MeasureDeviceAsync for each, at most eight at a time. ApplyMeasurements writes the results back
 * into the LaserOutputConfig objects. GetRequiredLookaheadMilliseconds and ApplySchedule later
 * read only those stored fields. Percentile interpolates over already sorted lists and serves both
 * the per-device statistics and the fallback latency.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using LorriVel.Hardware;
using LorriVel.Models;

namespace LorriVel.Services;

/// <summary>
/// Ermittelt für jede aktive Ethernet-Laserausgabe die einfache ICMP-Echo-Laufzeit
/// und kompensiert diese als gemeinsame Hardware-Release-Zeit. Es ist bewusst kein
/// vollständiges synthetisches IEEE-1588/PTP-Slave-Protokoll: Die LaserCube-Firmware
/// bestätigt zyklische UDP-Streaming-Daten nicht additiv, liefert keine aussagekräftigen
/// 64-Bit-DAC-Zeitstempel und soll nicht mit exotischem Multicast überflutet werden.
/// </summary>
internal sealed class LanSynchronizationService
{
    /// <summary>
    /// Used for the warm-up ping and every sample ping, so one unanswered sample can take up to 800
    /// ms.
    /// </summary>
    private const int PingTimeoutMilliseconds = 800;
    private const int MaximumParallelMeasurements = 8;

    internal async Task<LanSynchronizationMeasurementResult> MeasureAsync(
        MiniPlayerSettings settings,
        IReadOnlyList<string> connectedAddresses,
        IProgress<LanSynchronizationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        settings.EnsureLaserSlots();
        // Both sides go through NormalizeIdentity and a case-insensitive set, so a laser address
        // matches a connected address whenever their normalized forms match. Blank entries are
        // dropped.
        var connected = connectedAddresses
            .Select(DacAddressUtility.NormalizeIdentity)
            .Where(address => !string.IsNullOrWhiteSpace(address))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidates = settings.Lasers
            .Where(laser => laser.Active
                            && !string.IsNullOrWhiteSpace(laser.Address)
                            && connected.Contains(DacAddressUtility.NormalizeIdentity(laser.Address)))
            .ToList();
        // Returns an empty result instead of null when no laser qualifies.
        if (candidates.Count == 0)
            return new LanSynchronizationMeasurementResult(Array.Empty<LanSynchronizationDeviceMeasurement>());

        // Keeps the sample count between 5 and 30, so a setting of 2 becomes 5 and a setting of 50
        // becomes 30.
        int samples = Math.Clamp(settings.LanSynchronizationSamples, 5, 30);
        // The semaphore caps concurrent device measurements. It is disposed only after WhenAll
        // below has awaited every task.
        using var gate = new SemaphoreSlim(MaximumParallelMeasurements, MaximumParallelMeasurements);
        int completed = 0;
        var measurementTasks = candidates.Select(laser => Task.Run(async () =>
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { return await MeasureDeviceAsync(laser, samples, cancellationToken).ConfigureAwait(false); }
            finally
            {
                gate.Release();
                // Tasks finish on pool threads concurrently, so the counter must be incremented
                // atomically. Because this is in finally, progress is also reported when a
                // measurement throws.
                int finished = Interlocked.Increment(ref completed);
                progress?.Report(new LanSynchronizationProgress(finished, candidates.Count,
                    $"LAN-Laufzeiten: {finished}/{candidates.Count} DACs gemessen"));
            }
        }, cancellationToken)).ToArray();

        // Results keep the order of candidates. If any task faults or is cancelled, WhenAll
        // rethrows.
        var measurements = await Task.WhenAll(measurementTasks).ConfigureAwait(false);
        return new LanSynchronizationMeasurementResult(measurements);
    }

    internal static async Task<LanSynchronizationDeviceMeasurement> MeasureDeviceAsync(
        LaserOutputConfig laser, int samples, CancellationToken cancellationToken)
    {
        // Bridge-managed outputs count as successful with zero latency, so ApplyMeasurements marks
        // them valid with a round trip of 0.
        if (DacAddressUtility.IsBridgeManagedWithoutAddressPing(laser.Address, laser.DeviceKind))
        {
            return new LanSynchronizationDeviceMeasurement(
                laser, true, 0, 0, 0, DateTime.UtcNow,
                $"Laser {laser.LaserId}: SDK-/USB-Ausgang – nur manueller Feinabgleich");
        }

        // An address with no usable host is reported as failed with 100 % loss.
        if (!DacAddressUtility.TryGetNetworkHost(laser.Address, out string address))
            return new LanSynchronizationDeviceMeasurement(laser, false, 0, 0, 100, DateTime.UtcNow,
                $"Laser {laser.LaserId}: ungültige Netzwerkadresse {laser.Address}");

        var replies = new List<double>(samples);
        int losses = 0;
        using var ping = new Ping();

        // Vorheizen von DNS/ARP/ICMP-Stack, ohne die eigentliche Messreihe zu beeinflussen.
        try { await ping.SendPingAsync(address, PingTimeoutMilliseconds).ConfigureAwait(false); }
        catch { /* Die produktive Schleife erfasst und zählt denselben Fehlerfall als Verlust. */ }

        for (int sample = 0; sample < samples; sample++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The round trip is timed locally with Stopwatch, which gives fractional
                // milliseconds.
                long startedAt = Stopwatch.GetTimestamp();
                // SendPingAsync gets no token; cancellation is checked only between samples.
                PingReply reply = await ping.SendPingAsync(address, PingTimeoutMilliseconds).ConfigureAwait(false);
                double roundTripMilliseconds = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
                if (reply.Status == IPStatus.Success)
                    replies.Add(roundTripMilliseconds);
                else
                    losses++;
            }
            catch { losses++; }
            // Pauses 35 ms between samples, but not after the last one.
            if (sample + 1 < samples)
                await Task.Delay(35, cancellationToken).ConfigureAwait(false);
        }

        // For example, 3 losses in 20 samples gives 15 %.
        double packetLossPercent = losses * 100d / samples;
        // Needs at least max(3, samples/2) replies: 3 of 5, 10 of 20, 15 of 30. With fewer, round
        // trip and jitter are reported as 0.
        if (replies.Count < Math.Max(3, samples / 2))
        {
            return new LanSynchronizationDeviceMeasurement(
                laser, false, 0, 0, packetLossPercent, DateTime.UtcNow,
                $"Laser {laser.LaserId} ({laser.LastIpSegment}): Messung unzuverlässig – {packetLossPercent:N0} % Verlust");
        }

        // Percentile requires ascending order.
        replies.Sort();
        double median = Percentile(replies, 0.5);
        double p95 = Percentile(replies, 0.95);
        // Worked example for sorted replies 1, 2, 3, 4, 10: the median is 3, p95 sits at position
        // 3.8, giving 4 + 6 × 0.8 = 8.8, so jitter is 5.8.
        double jitter = Math.Max(0, p95 - median);
        return new LanSynchronizationDeviceMeasurement(
            laser, true, median, jitter, packetLossPercent, DateTime.UtcNow,
            $"Laser {laser.LaserId} ({laser.LastIpSegment}): RTT {median:N1} ms · Hinweg ~{median / 2:N1} ms · Jitter {jitter:N1} ms");
    }

    /// <summary>
    /// Overwrites the stored fields of the same LaserOutputConfig instances, including on failure,
    /// where valid becomes false and the round trip becomes 0.
    /// </summary>
    internal static void ApplyMeasurements(LanSynchronizationMeasurementResult result)
    {
        foreach (var measurement in result.Measurements)
        {
            var laser = measurement.Laser;
            laser.LanSyncMeasurementValid = measurement.Success;
            laser.LanSyncRoundTripMs = measurement.RoundTripMilliseconds;
            laser.LanSyncJitterMs = measurement.JitterMilliseconds;
            laser.LanSyncPacketLossPercent = measurement.PacketLossPercent;
            laser.LanSyncMeasuredAtUtc = measurement.MeasuredAtUtc;
        }
    }

    /// <summary>
    /// Returns 0 when synchronization is off or fewer than two active lasers have an address.
    /// Worked example: effective latencies 1.5 and 4, largest half jitter 0.5 and margin 2 give 4 +
    /// 0.5 + 2 = 6.5. The upper bound is the maximum compensation plus the same two terms.
    /// </summary>
    internal static double GetRequiredLookaheadMilliseconds(MiniPlayerSettings settings)
    {
        if (!settings.LanSynchronizationEnabled)
            return 0;

        var lasers = settings.Lasers.Where(laser => laser.Active && !string.IsNullOrWhiteSpace(laser.Address)).ToList();
        if (lasers.Count < 2)
            return 0;

        double fallbackLatency = ResolveFallbackLatency(lasers);
        double maxEffective = lasers.Max(laser => GetEffectivePathLatencyMilliseconds(laser, fallbackLatency, settings));
        // DefaultIfEmpty keeps Max from throwing when no laser has a valid measurement.
        double halfMaxJitter = lasers.Where(laser => laser.LanSyncMeasurementValid)
            .Select(laser => Math.Max(0, laser.LanSyncJitterMs / 2))
            .DefaultIfEmpty(0)
            .Max();
        // Der gemeinsame Release reserviert die größte hinzunehmende Verzögerung.
        // Das hier errechnete gemeinsame Lead enthält bereits die einmalige globale
        // Sicherheitsmarge. Diese darf nicht für jeden Laser erneut hinzuaddiert werden.
        return Math.Clamp(maxEffective + halfMaxJitter + settings.LanSynchronizationSafetyMarginMs,
            0, settings.LanSynchronizationMaximumCompensationMs + halfMaxJitter + settings.LanSynchronizationSafetyMarginMs);
    }

    /// <summary>
    /// Returns the input list unchanged when disabled, with fewer than two frames or resolvable
    /// lasers, or with a negligible lead. Otherwise it returns a new array. The lead is computed
    /// from all active configured lasers, not only those in frames.
    /// </summary>
    internal static IReadOnlyList<HardwareLaserFrame> ApplySchedule(
        IReadOnlyList<HardwareLaserFrame> frames,
        MiniPlayerSettings settings)
    {
        if (!settings.LanSynchronizationEnabled || frames.Count < 2)
            return frames;

        var lasers = frames
            .Select(frame => ResolveLaser(settings, frame.LaserId))
            .Where(laser => laser is not null)
            .Cast<LaserOutputConfig>()
            .ToList();
        if (lasers.Count < 2)
            return frames;

        double fallbackLatency = ResolveFallbackLatency(lasers);
        double requiredLead = GetRequiredLookaheadMilliseconds(settings);
        if (requiredLead <= 0.01)
            return frames;

        // TickCount64 is monotonic milliseconds, so release times are unaffected by wall-clock
        // changes.
        long now = Environment.TickCount64;
        long commonRelease = now + MillisecondsToMonotonic(requiredLead);
        var scheduled = new HardwareLaserFrame[frames.Count];
        for (int index = 0; index < frames.Count; index++)
        {
            var frame = frames[index];
            var laser = ResolveLaser(settings, frame.LaserId);
            double effectiveLatency = laser is null
                ? fallbackLatency
                : GetEffectivePathLatencyMilliseconds(laser, fallbackLatency, settings);
            // A slower path is released earlier. Worked example: with now 1000 and lead 6.5,
            // rounded up to 7, commonRelease is 1007. A 4 ms path then gets 1003, and a 1.5 ms
            // path, rounded up to 2, gets 1005.
            long release = commonRelease - MillisecondsToMonotonic(effectiveLatency);
            // Never schedules at or before the current tick.
            release = Math.Max(release, now + 1);
            // The with expression creates a copy, so the caller's frames are not modified.
            scheduled[index] = frame with { ReleaseAtMonotonicMilliseconds = release };
        }
        return scheduled;
    }

    internal static double GetEffectivePathLatencyMilliseconds(
        LaserOutputConfig laser,
        double fallbackLatencyMilliseconds,
        MiniPlayerSettings settings)
    {
        // Uses half the measured round trip. Lasers without a valid measurement use the supplied
        // fallback.
        double baseLatency = laser.LanSyncMeasurementValid
            ? Math.Max(0, laser.LanSyncRoundTripMs / 2)
            : Math.Max(0, fallbackLatencyMilliseconds);
        // A positive manual offset means a later start, so it shortens the advance; a negative one
        // lengthens it. The result stays between 0 and the maximum compensation.
        return Math.Clamp(baseLatency - laser.LanSyncManualOffsetMs, 0,
            settings.LanSynchronizationMaximumCompensationMs);
    }

    /// <summary>
    /// Returns the median one-way latency of validly measured lasers, or 0 if there are none. With
    /// half round trips 1, 2 and 6, the result is 2.
    /// </summary>
    internal static double ResolveFallbackLatency(IReadOnlyList<LaserOutputConfig> lasers)
    {
        var knownLatencies = lasers
            .Where(laser => laser.LanSyncMeasurementValid)
            .Select(laser => Math.Max(0, laser.LanSyncRoundTripMs / 2))
            .OrderBy(value => value)
            .ToList();
        return knownLatencies.Count == 0 ? 0 : Percentile(knownLatencies, 0.5);
    }

    internal static LaserOutputConfig? ResolveLaser(MiniPlayerSettings settings, int laserId)
    {
        // Tries position laserId - 1 first and returns that element without comparing its LaserId.
        // The search by LaserId runs only for out-of-range ids, and the method returns null when
        // nothing matches.
        int index = laserId - 1;
        return index >= 0 && index < settings.Lasers.Count
            ? settings.Lasers[index]
            : settings.Lasers.FirstOrDefault(laser => laser.LaserId == laserId);
    }

    /// <summary>
    /// Rounds up and turns negatives into 0, so 1.2 becomes 2 and -3 becomes 0.
    /// </summary>
    private static long MillisecondsToMonotonic(double milliseconds)
        => (long)Math.Ceiling(Math.Max(0, milliseconds));

    /// <summary>
    /// Linear interpolation between the neighbours around (Count - 1) × percentile. It returns 0
    /// for an empty list and the single value for one element.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sortedValues, double percentile)
    {
        if (sortedValues.Count == 0)
            return 0;
        if (sortedValues.Count == 1)
            return sortedValues[0];
        double position = (sortedValues.Count - 1) * Math.Clamp(percentile, 0, 1);
        int lowerIndex = (int)Math.Floor(position);
        int upperIndex = (int)Math.Ceiling(position);
        if (lowerIndex == upperIndex)
            return sortedValues[lowerIndex];
        double weight = position - lowerIndex;
        return sortedValues[lowerIndex] + (sortedValues[upperIndex] - sortedValues[lowerIndex]) * weight;
    }
}

internal sealed record LanSynchronizationProgress(int Completed, int Total, string Message);

/// <summary>
/// On failure, round trip and jitter are 0, and Message carries the reason.
/// </summary>
internal sealed record LanSynchronizationDeviceMeasurement(
    LaserOutputConfig Laser,
    bool Success,
    double RoundTripMilliseconds,
    double JitterMilliseconds,
    double PacketLossPercent,
    DateTime MeasuredAtUtc,
    string Message);

internal sealed record LanSynchronizationMeasurementResult(
    IReadOnlyList<LanSynchronizationDeviceMeasurement> Measurements)
{
    /// <summary>
    /// Counts every returned measurement, both successful and failed.
    /// </summary>
    internal int ConfiguredConnectedOutputs => Measurements.Count;
    internal int SuccessfulMeasurements => Measurements.Count(measurement => measurement.Success);
    internal int FailedMeasurements => Measurements.Count - SuccessfulMeasurements;
    internal IReadOnlyList<string> Messages => Measurements.Select(measurement => measurement.Message).ToArray();
}
