using System.Collections.Concurrent;
using LorriVel.Hardware;
using LorriVel.Models;

namespace LorriVel.Services.SynqRay;

/// <summary>
/// SynqRay, the newer name of the LAN synchronisation: gives all active outputs one shared target on
/// the Environment.TickCount64 clock the bridges use, releases each one earlier by its measured
/// path time (the LanSync* values) and later by its manual offset, and probes the outputs for the
/// status views.
/// </summary>
internal sealed class SynqRayNetworkService
{
    private const int ProbeSamples = 5;
    private readonly ConcurrentDictionary<int, int> _appliedAdvance = new();
    private readonly ConcurrentDictionary<string, ProbeResult> _probes = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _probeLock = new();
    private LaserOutputConfig[] _lasers = [];
    private Task _probe = Task.CompletedTask;

    internal static SynqRayNetworkService Shared { get; } = new();

    internal IReadOnlyList<HardwareLaserFrame> ApplySchedule(
        IReadOnlyList<HardwareLaserFrame> frames, MiniPlayerSettings settings)
        => ApplySchedule(frames, settings, out _);

    internal IReadOnlyList<HardwareLaserFrame> ApplySchedule(
        IReadOnlyList<HardwareLaserFrame> frames, MiniPlayerSettings settings, out long sharedTargetMilliseconds)
    {
        sharedTargetMilliseconds = 0;
        int lead = GetRecommendedLeadMilliseconds(settings.Lasers, new SynqRayRuntimeOptions(
            settings.SynqRayNetworkEnabled, settings.SynqRayBaseLeadMilliseconds, settings.SynqRaySafetyMarginMilliseconds));
        if (lead <= 0)
        {
            _appliedAdvance.Clear();
            return frames;
        }

        double fallback = LanSynchronizationService.ResolveFallbackLatency(ActiveLasers(settings.Lasers));
        long now = Environment.TickCount64;
        sharedTargetMilliseconds = now + lead;
        var scheduled = new HardwareLaserFrame[frames.Count];
        for (int index = 0; index < frames.Count; index++)
        {
            var frame = frames[index];
            var laser = LanSynchronizationService.ResolveLaser(settings, frame.LaserId);
            double advance = laser is null ? fallback : GetAdvanceMilliseconds(laser, fallback);
            // Rounded up, so a path is never shortened; a release never lies before now + 1.
            long release = Math.Max(sharedTargetMilliseconds - (long)Math.Ceiling(advance), now + 1);
            _appliedAdvance[frame.LaserId] = (int)(sharedTargetMilliseconds - release);
            scheduled[index] = frame with { ReleaseAtMonotonicMilliseconds = release };
        }
        return scheduled;
    }

    /// <summary>
    /// Base lead + largest advance above zero + half the largest measured jitter + safety margin; 0 while
    /// SynqRay is off or fewer than two active outputs have an address.
    /// </summary>
    internal int GetRecommendedLeadMilliseconds(IReadOnlyList<LaserOutputConfig> lasers, SynqRayRuntimeOptions options)
    {
        var active = ActiveLasers(lasers);
        if (!options.Enabled || active.Count < 2)
            return 0;
        options = options.Normalize();
        double fallback = LanSynchronizationService.ResolveFallbackLatency(active);
        double maxAdvance = Math.Max(0, active.Max(laser => GetAdvanceMilliseconds(laser, fallback)));
        double maxHalfJitter = active.Where(laser => laser.LanSyncMeasurementValid)
            .Select(laser => Math.Max(0, laser.LanSyncJitterMs / 2))
            .DefaultIfEmpty(0)
            .Max();
        return (int)Math.Ceiling(options.BaseLeadMilliseconds + maxAdvance + maxHalfJitter + options.SafetyMarginMilliseconds);
    }

    internal IReadOnlyList<SynqRayDeviceSnapshot> GetSnapshots(IReadOnlyList<LaserOutputConfig> lasers)
    {
        var active = ActiveLasers(lasers).ToArray();
        // The next probe measures the outputs the status views last asked for.
        Volatile.Write(ref _lasers, active);
        return active.Select(laser =>
        {
            var probe = _probes.GetValueOrDefault(DacAddressUtility.NormalizeIdentity(laser.Address), ProbeResult.None);
            return new SynqRayDeviceSnapshot(
                laser.LaserId, laser.Address, laser.DeviceKind, probe.State,
                0, probe.PingMilliseconds, probe.JitterMilliseconds, probe.PacketLossPercent,
                laser.LanSyncOneWayMilliseconds, laser.SynqRayManualOffsetMilliseconds,
                _appliedAdvance.GetValueOrDefault(laser.LaserId),
                default, probe.LastFailureUtc, probe.LastError, probe.RecoveryCount, probe.HasNetworkPing);
        }).ToArray();
    }

    /// <summary>
    /// A call while a probe runs waits for that probe instead of starting a second one.
    /// </summary>
    internal Task ProbeNowAsync(CancellationToken cancellationToken)
    {
        lock (_probeLock)
        {
            if (_probe.IsCompleted)
                _probe = Task.Run(() => ProbeAsync(Volatile.Read(ref _lasers)));
            return _probe.WaitAsync(cancellationToken);
        }
    }

    private async Task ProbeAsync(IReadOnlyList<LaserOutputConfig> lasers)
    {
        var measurements = await Task.WhenAll(lasers.Select(laser =>
            LanSynchronizationService.MeasureDeviceAsync(laser, ProbeSamples, CancellationToken.None))).ConfigureAwait(false);
        foreach (var measurement in measurements)
        {
            string address = measurement.Laser.Address;
            string key = DacAddressUtility.NormalizeIdentity(address);
            var previous = _probes.GetValueOrDefault(key, ProbeResult.None);
            bool networkPing = measurement.Success
                && !DacAddressUtility.IsBridgeManagedWithoutAddressPing(address, measurement.Laser.DeviceKind)
                && DacAddressUtility.TryGetNetworkHost(address, out _);
            bool recovered = measurement.Success && previous.State == SynqRayDeviceState.Fault;
            _probes[key] = !measurement.Success
                ? previous with
                {
                    State = SynqRayDeviceState.Fault, HasNetworkPing = false, PingMilliseconds = 0, JitterMilliseconds = 0,
                    PacketLossPercent = measurement.PacketLossPercent,
                    LastFailureUtc = measurement.MeasuredAtUtc, LastError = measurement.Message
                }
                : previous with
                {
                    State = recovered ? SynqRayDeviceState.Recovering
                        : measurement.PacketLossPercent > 0 ? SynqRayDeviceState.Warning : SynqRayDeviceState.Stable,
                    HasNetworkPing = networkPing,
                    PingMilliseconds = networkPing ? measurement.RoundTripMilliseconds : 0,
                    JitterMilliseconds = measurement.JitterMilliseconds,
                    PacketLossPercent = measurement.PacketLossPercent,
                    RecoveryCount = previous.RecoveryCount + (recovered ? 1 : 0)
                };
        }
    }

    /// <summary>
    /// Outbound path time (half the measured round trip, else the median of the known ones) minus
    /// the manual offset: a positive offset starts the output later, after the shared target once
    /// it is larger than the path time.
    /// </summary>
    private static double GetAdvanceMilliseconds(LaserOutputConfig laser, double fallback)
        => (laser.LanSyncMeasurementValid ? laser.LanSyncOneWayMilliseconds : fallback)
           - laser.LanSyncManualOffsetMs;

    private static List<LaserOutputConfig> ActiveLasers(IEnumerable<LaserOutputConfig> lasers)
        => lasers.Where(laser => laser.Active && !string.IsNullOrWhiteSpace(laser.Address)).ToList();

    private sealed record ProbeResult(
        SynqRayDeviceState State,
        bool HasNetworkPing,
        double PingMilliseconds,
        double JitterMilliseconds,
        double PacketLossPercent,
        DateTime LastFailureUtc,
        string LastError,
        int RecoveryCount)
    {
        internal static ProbeResult None { get; } = new(SynqRayDeviceState.Waiting, false, 0, 0, 0, default, string.Empty, 0);
    }
}
