/*
 * Opens a show archive on a worker thread, deserializes its first root-level JSON entry into an
 * AlssEnvelope and copies the manifest, protection and timeline into AlssShowData. Zip, read,
 * access and JSON failures are rethrown as InvalidDataException naming the file; a missing root
 * JSON entry, or JSON that deserializes to null, also fails. A .alsu extension marks the data as
 * UltimateProject and any other as StandardPlayback.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using LorriVel.Models;

namespace LorriVel.Services;

/// <summary>
/// Opens a show file (.alss, .alsu): a zip archive whose root JSON entry holds the AlssEnvelope;
/// figures sit under figures/ and are found later by ShowAssetResolver.
/// </summary>
public sealed class AlssShowLoader
{
    /// <summary>
    /// Property names match regardless of case, so "manifest" and "Manifest" both fill Manifest.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public Task<AlssShowData> LoadAsync(string path) => Task.Run(() => Load(path));

    private static AlssShowData Load(string path)
    {
        var fullPath = Path.GetFullPath(path);
        AlssEnvelope? envelope = null;
        try
        {
            using var archive = ZipFile.OpenRead(fullPath);
            // An entry whose FullName has no '/' sits at the archive root, so JSON under figures/
            // is never taken; among several root .json entries the first in archive order wins.
            var entry = archive.Entries.FirstOrDefault(e =>
                !e.FullName.Contains('/') && e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
            if (entry != null)
            {
                using var stream = entry.Open();
                envelope = JsonSerializer.Deserialize<AlssEnvelope>(stream, Options);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            throw new InvalidDataException($"„{Path.GetFileName(fullPath)}“ ist kein lesbares Showarchiv (.alss/.alsu).", ex);
        }

        if (envelope == null)
            throw new InvalidDataException($"„{Path.GetFileName(fullPath)}“ enthält keine Showdaten.");

        return new AlssShowData
        {
            SourceFormat = Path.GetExtension(fullPath).Equals(".alsu", StringComparison.OrdinalIgnoreCase)
                ? AlssSourceFormat.UltimateProject
                : AlssSourceFormat.StandardPlayback,
            FilePath = fullPath,
            Manifest = envelope.Manifest,
            Protection = envelope.Protection,
            Timeline = envelope.Timeline
        };
    }
}
