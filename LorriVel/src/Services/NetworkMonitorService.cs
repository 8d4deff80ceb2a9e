/*
 * Polls laser outputs once per second until cancelled. Each pass pings the first computed number
 * of configured lasers in parallel, with at most ten pings in flight at once, and raises
 * StatusUpdated with the results in list order. It then samples outbound bytes on the network
 * interface that best matches the active lasers' subnets and raises LoadUpdated. Start cancels any
 * previous loop before launching a new one. Byte counters and the last sample time persist across
 * passes, so throughput is a rate since the previous sample. Errors other than cancellation are
 * swallowed and the loop continues.
 */
using System.Net;
using System.Net.NetworkInformation;
using LorriVel.Models;

namespace LorriVel.Services;

public sealed class NetworkMonitorService : IDisposable
{
    /// <summary>
    /// Shared by all probes; each probe takes a slot before pinging and releases it in its finally
    /// block.
    /// </summary>
    private readonly SemaphoreSlim _pingGate = new(10, 10);
    /// <summary>
    /// Last BytesSent per interface Id; with no entry yet, the first sample for an interface
    /// reports zero load.
    /// </summary>
    private readonly Dictionary<string, long> _lastBytes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set at construction, so the first elapsed time spans from construction to the first sample.
    /// </summary>
    private DateTime _lastSampleUtc = DateTime.UtcNow;
    private CancellationTokenSource? _cts;
    public event EventHandler<IReadOnlyList<LaserNetworkStatus>>? StatusUpdated;
    public event EventHandler<NetworkLoadSnapshot>? LoadUpdated;

    public void Start(MiniPlayerSettings settings, int laserCount)
    {
        Stop();
        _cts = new CancellationTokenSource();
        // The task is discarded; RunAsync ends itself by breaking out of its loop when the token
        // is cancelled.
        _ = RunAsync(settings, laserCount, _cts.Token);
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _cts?.Dispose();
        _cts = null;
    }

    private async Task RunAsync(MiniPlayerSettings settings, int laserCount, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // One-based position of the last active laser, or 0 when none is active or the
                // list is empty; flags [true, false, true] give 3.
                var maxActive = settings.Lasers.Select((laser, index) => laser.Active ? index + 1 : 0).DefaultIfEmpty(0).Max();
                // Count is laserCount raised to the highest active position, clamped between 1 and
                // the list size capped at 50 (0 when no laser is configured). For example,
                // laserCount 3 with index 5 active and 8 configured gives 6.
                var count = Math.Clamp(Math.Max(laserCount, maxActive), Math.Min(1, settings.Lasers.Count), Math.Min(50, settings.Lasers.Count));
                var probes = settings.Lasers.Take(count).Select(config => ProbeAsync(config, token)).ToArray();
                // WhenAll returns results in the order of the probes, so each status lines up with
                // its laser's list position.
                var statuses = await Task.WhenAll(probes);
                StatusUpdated?.Invoke(this, statuses);
                LoadUpdated?.Invoke(this, SampleNetworkLoad(settings));
            }
            catch (OperationCanceledException) { break; }
            catch { /* best-effort status monitor */ }

            // A cancelled delay ends the loop instead of letting the exception escape RunAsync.
            try { await Task.Delay(1000, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task<LaserNetworkStatus> ProbeAsync(LaserOutputConfig config, CancellationToken token)
    {
        // Checks run in order without pinging: inactive, blank address, bridge-managed device
        // (reported reachable with 0 ms), and unparseable host; only the remaining cases take a
        // ping slot.
        if (!config.Active) return Make(config, LaserReachability.Disabled, 0);
        if (string.IsNullOrWhiteSpace(config.Address)) return Make(config, LaserReachability.InvalidAddress, 0);
        if (DacAddressUtility.IsBridgeManagedWithoutAddressPing(config.Address, config.DeviceKind))
            return Make(config, LaserReachability.Reachable, 0);
        if (!DacAddressUtility.TryGetNetworkHost(config.Address, out var host))
            return Make(config, LaserReachability.InvalidAddress, 0);

        // Cancellation here throws before the try block, so no release runs for a slot that was
        // never taken, and RunAsync's catch ends the loop.
        await _pingGate.WaitAsync(token);
        try
        {
            using var ping = new Ping();
            // The timeout is 650 ms; a round-trip time is reported only on success, otherwise 0.
            var reply = await ping.SendPingAsync(host, 650);
            return Make(config, reply.Status == IPStatus.Success ? LaserReachability.Reachable : LaserReachability.Unreachable,
                reply.Status == IPStatus.Success ? reply.RoundtripTime : 0);
        }
        catch { return Make(config, LaserReachability.Unreachable, 0); }
        finally { _pingGate.Release(); }
    }

    private static LaserNetworkStatus Make(LaserOutputConfig config, LaserReachability state, long ms) => new()
    {
        LaserId = config.LaserId,
        LastIpSegment = config.LastIpSegment,
        State = state,
        RoundtripMilliseconds = ms,
    };

    private NetworkLoadSnapshot SampleNetworkLoad(MiniPlayerSettings settings)
    {
        var now = DateTime.UtcNow;
        // Floored at 0.2 s so samples taken close together don't divide by a near-zero span;
        // samples 0.05 s apart are computed as if 0.2 s apart.
        var elapsed = Math.Max(0.2, (now - _lastSampleUtc).TotalSeconds);
        _lastSampleUtc = now;

        // Only active lasers whose host parses as an IP literal count toward matching, each
        // distinct address once.
        var targetAddresses = settings.Lasers
            .Where(laser => laser.Active)
            .Select(laser => DacAddressUtility.TryGetNetworkHost(laser.Address, out var host) ? host : string.Empty)
            .Where(address => IPAddress.TryParse(address, out _))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var candidates = new List<(NetworkInterface Interface, int Score)>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            var score = 0;
            try
            {
                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        continue;
                    var local = address.Address.ToString();
                    score += targetAddresses.Count(target => SameIpv4Subnet24(local, target));
                }
            }
            catch { }

            candidates.Add((nic, score));
        }

        // The highest score wins and ties go to the higher reported Speed; with no targets, every
        // score is 0, so the fastest interface that is up and not loopback is chosen.
        var active = candidates
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => item.Interface.Speed)
            .Select(item => item.Interface)
            .FirstOrDefault();

        if (active is null)
            return new NetworkLoadSnapshot();

        long bytesDelta = 0;
        var linkSpeed = Math.Max(0L, active.Speed);

        try
        {
            var stats = active.GetIPv4Statistics();
            var id = active.Id;
            var bytesSent = stats.BytesSent;
            // A counter that went down yields 0 for this pass, but its new value still becomes the
            // baseline for the next one.
            if (_lastBytes.TryGetValue(id, out var lastSent) && bytesSent >= lastSent)
                bytesDelta = bytesSent - lastSent;

            _lastBytes[id] = bytesSent;
        }
        catch { }

        // For example, 125000 bytes over 1.0 s gives 1,000,000 bits per second.
        return new NetworkLoadSnapshot
        {
            BitsPerSecond = bytesDelta * 8.0 / elapsed,
            LinkBitsPerSecond = linkSpeed,
        };
    }

    /// <summary>
    /// Compares the first three dot-separated parts as plain strings and requires exactly four
    /// parts on each side.
    /// </summary>
    private static bool SameIpv4Subnet24(string left, string right)
    {
        var l = left.Split('.');
        var r = right.Split('.');
        return l.Length == 4 && r.Length == 4 &&
               string.Equals(l[0], r[0], StringComparison.Ordinal) &&
               string.Equals(l[1], r[1], StringComparison.Ordinal) &&
               string.Equals(l[2], r[2], StringComparison.Ordinal);
    }

    public void Dispose()
    {
        Stop();
        _pingGate.Dispose();
    }
}
