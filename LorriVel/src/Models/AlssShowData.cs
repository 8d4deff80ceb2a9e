/*
 * Holds a loaded show and its parts: manifest, protection settings and a timeline of figure events
 * with automation points. It also supplies a helper that normalizes laser output (DAC) addresses.
 * AlssShowData adds computed values that are marked JsonIgnore, so they are derived when read and
 * never written out. AlssEnvelope groups the same three sections without the source format and
 * file path. DacAddressUtility is stateless. It turns address text into a comparable identity,
 * detects bridge-managed devices, extracts IPv4 hosts and builds short display labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriVel.Models;

public sealed class AlssShowData
{
    public AlssSourceFormat SourceFormat { get; init; }

    public string FilePath { get; init; } = string.Empty;

    /// <summary>
    /// A blank or whitespace-only ShowName falls back to the file name without its extension, for
    /// example "C:\shows\intro.alss" gives "intro".
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Manifest.ShowName)
        ? Path.GetFileNameWithoutExtension(FilePath)
        : Manifest.ShowName;

    public AlssManifest Manifest { get; init; } = new();

    public AlssProtection Protection { get; init; } = new();

    public AlssTimeline Timeline { get; init; } = new();

    /// <summary>
    /// Needs all three conditions at once: playback is allowed, the show was not made in a trial,
    /// and the creation mode equals "Licensed" in any letter case. The default mode "Unknown"
    /// therefore yields false.
    /// </summary>
    [JsonIgnore]
    public bool HasLicensedCreation => Protection.AllowPlayback
        && !Protection.CreatedDuringTrial
        && string.Equals(Protection.CreationLicenseMode, "Licensed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Playback laser count, clamped to the range 1 to 50.
    /// </summary>
    [JsonIgnore]
    public int EffectiveLaserCount => Math.Clamp(Timeline.LaserCount, 1, 50);
}

public sealed class AlssEnvelope
{
    public AlssManifest Manifest { get; set; } = new();

    public AlssProtection Protection { get; set; } = new();

    public AlssTimeline Timeline { get; set; } = new();
}

public sealed class AlssManifest
{
    public int Version { get; set; }

    public string Format { get; set; } = string.Empty;

    public string Extension { get; set; } = string.Empty;

    public DateTime CreatedUtc { get; set; }

    public DateTime SavedUtc { get; set; }

    public string CreatedBy { get; set; } = string.Empty;

    public string ShowName { get; set; } = string.Empty;

    public string AudioFileName { get; set; } = string.Empty;

    public string FileKind { get; set; } = "PlaybackShow";

    public string RequiredEdition { get; set; } = "Standard";

    /// <summary>
    /// The manifest count is separate from Timeline.LaserCount, and only the timeline value feeds
    /// EffectiveLaserCount.
    /// </summary>
    public int LaserCount { get; set; } = 1;
}

public sealed class AlssProtection
{
    public bool AllowPlayback { get; set; } = true;

    public bool AllowExport { get; set; } = true;

    public bool IsReadOnly { get; set; }

    public string ProtectionMode { get; set; } = "None";

    public string CreationLicenseMode { get; set; } = "Unknown";

    public bool RequirePasswordForEdit { get; set; }

    public bool AllowEdit { get; set; } = true;

    public string RequiredEdition { get; set; } = "Standard";

    public string SourceEdition { get; set; } = "Standard";

    public bool CreatedDuringTrial { get; set; }

    public string? CreationTrialUuid { get; set; }

    public string CreationLicenseEdition { get; set; } = "Standard";

    public string EncryptionAlgorithm { get; set; } = "None";

    public string ContentCompression { get; set; } = "None";

    public string EncryptionKeyId { get; set; } = string.Empty;

    public bool IsAuthenticated { get; set; }
}

public sealed class AlssTimeline
{
    public double DurationSeconds { get; set; }

    /// <summary>
    /// Defaults to 0, which EffectiveLaserCount raises to 1. A value of 64 is lowered to 50.
    /// </summary>
    public int LaserCount { get; set; }

    public string? AudioFileName { get; set; }

    public string? AudioFilePath { get; set; }

    public List<AlssTimelineEvent> Events { get; set; } = [];
}

public sealed class AlssTimelineEvent
{
    public double TimeSeconds { get; set; }

    public double DurationSeconds { get; set; }

    public int ProjectorIndex { get; set; }

    public int TrackIndex { get; set; }

    public int LegacyTrack { get; set; }

    public int LegacyRecordIndex { get; set; }

    public string? FigureFile { get; set; }

    public string? FigureFullPath { get; set; }

    public string? TriggerKey { get; set; }

    public string? SourceFile { get; set; }

    public bool IsAutomationOnly { get; set; }

    public bool HasXYMovement { get; set; }

    public bool HasRotation { get; set; }

    public bool HasRedIntensity { get; set; }

    public bool HasGreenIntensity { get; set; }

    public bool HasBlueIntensity { get; set; }

    public bool HasZoom { get; set; }

    public double FigureScale { get; set; } = 1.0;

    public double ShwTimingScale { get; set; } = 1.0;

    public List<AlssAutomationPoint> AutomationPoints { get; set; } = [];

    /// <summary>
    /// A negative duration counts as zero, so an event at 3.0 s with duration -1 ends at 3.0 s
    /// rather than 2.0 s.
    /// </summary>
    [JsonIgnore]
    public double EndSeconds => TimeSeconds + Math.Max(0.0, DurationSeconds);
}

public sealed class AlssAutomationPoint
{
    public double TimeSeconds { get; set; }

    public int MainTrackIndex { get; set; }

    public int SubTrackIndex { get; set; }

    public int Value { get; set; }

    public string? Name { get; set; }
}

/// <summary>
/// Stateless string helpers for device addresses, which are either prefixed bridge identifiers or
/// network host text.
/// </summary>
internal static class DacAddressUtility
{
    /// <summary>
    /// Used only by NormalizeIdentity. The prefixes are lowercase, so a matched identity is
    /// rewritten with a lowercase prefix.
    /// </summary>
    private static readonly string[] BridgePrefixes =
    [
        "usb:",
        "helios:",
        "idn:",
        "etherdream:",
        "mamba:"
    ];

    internal static string NormalizeIdentity(string? value)
    {
        string text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return string.Empty;
        }

        foreach (string prefix in BridgePrefixes)
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                string payload = text[prefix.Length..].Trim();
                return prefix + payload;
            }
        }

        return NormalizeHostText(text);
    }

    /// <summary>
    /// True if the address carries one of four bridge prefixes, or if the kind text contains any
    /// listed device name in any letter case. The "etherdream:" prefix is not among them, so such
    /// addresses count as pingable unless their kind matches. A null address or kind counts as
    /// empty.
    /// </summary>
    internal static bool IsBridgeManagedWithoutAddressPing(string? address, string? kind)
    {
        string text = (address ?? string.Empty).Trim();
        string managedKind = kind ?? string.Empty;
        return text.StartsWith("usb:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("helios:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("idn:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("mamba:", StringComparison.OrdinalIgnoreCase)
            || managedKind.Contains("USB", StringComparison.OrdinalIgnoreCase)
            || managedKind.Contains("Mamba MLD", StringComparison.OrdinalIgnoreCase)
            || managedKind.Contains("EasyLase", StringComparison.OrdinalIgnoreCase)
            || managedKind.Contains("NetLase", StringComparison.OrdinalIgnoreCase)
            || managedKind.Contains("NetPort", StringComparison.OrdinalIgnoreCase)
            || managedKind.Contains("HyperPort", StringComparison.OrdinalIgnoreCase)
            || managedKind.Contains("QuickPort", StringComparison.OrdinalIgnoreCase)
            || managedKind.Contains("Helios", StringComparison.OrdinalIgnoreCase)
            || managedKind.Contains("IDN", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool TryGetNetworkHost(string? value, out string host)
    {
        string text = (value ?? string.Empty).Trim();
        if (text.StartsWith("etherdream:", StringComparison.OrdinalIgnoreCase))
        {
            text = text["etherdream:".Length..].Trim();
        }
        else if (text.StartsWith("usb:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("helios:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("idn:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("mamba:", StringComparison.OrdinalIgnoreCase))
        {
            host = string.Empty;
            return false;
        }

        text = NormalizeHostText(text);
        if (IPAddress.TryParse(text, out IPAddress? address)
            && address.AddressFamily == AddressFamily.InterNetwork)
        {
            // Returns the parsed address's own text form, not the input string.
            host = address.ToString();
            return true;
        }

        host = string.Empty;
        return false;
    }

    internal static string GetDisplaySuffix(string? value)
    {
        string text = (value ?? string.Empty).Trim();
        if (TryGetNetworkHost(text, out string host))
        {
            string[] octets = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
            return octets.Length == 4 ? "." + octets[^1] : host;
        }

        return text;
    }

    private static string NormalizeHostText(string value)
    {
        string text = value.Trim();
        int schemeIndex = text.IndexOf("://", StringComparison.Ordinal);
        if (schemeIndex >= 0)
        {
            text = text[(schemeIndex + 3)..];
        }

        int pathIndex = text.IndexOf('/');
        if (pathIndex >= 0)
        {
            text = text[..pathIndex];
        }

        int portIndex = text.LastIndexOf(':');
        // The port is stripped only when there is exactly one colon and it is not at the start.
        // This leaves IPv6 text with several colons intact.
        if (portIndex > 0 && text.IndexOf(':') == portIndex)
        {
            string possibleHost = text[..portIndex];
            string possiblePort = text[(portIndex + 1)..];
            if (possiblePort.All(char.IsDigit) && IPAddress.TryParse(possibleHost, out _))
            {
                text = possibleHost;
            }
        }

        return text.Trim();
    }
}
