/*
 * Persists per-game release-date entries as one JSON file in a cache folder under the user's local
 * application data, so one run can compare dates with the last. LoadAsync returns an empty
 * dictionary when the file is missing or cannot be read or parsed. SaveAsync writes to a temporary
 * file first and then copies it over the real one. Both methods log failures at debug level and
 * never throw, and that includes cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TelroRex.Services.News;

public sealed class ReleaseDateSnapshotStore
{
    private readonly ILogger<ReleaseDateSnapshotStore> _logger;
    private readonly string _path;
    /// <summary>
    /// CamelCase names the file's properties "entries", "releaseDateString" and "lastSeenUtc".
    /// Dictionary keys such as game keys are written unchanged, because this policy does not rename
    /// keys.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    public ReleaseDateSnapshotStore(ILogger<ReleaseDateSnapshotStore> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        var localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        var folder = System.IO.Path.Combine(localAppData, "TelroRex", "cache");
        // Only the path is built here; the folder is created on the first save.
        _path = System.IO.Path.Combine(folder, "release_dates.json");
    }

    public async Task<IReadOnlyDictionary<string, ReleaseDateEntry>> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(_path))
                return new Dictionary<string, ReleaseDateEntry>();

            await using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var dto = await JsonSerializer.DeserializeAsync<ReleaseDatesDto>(fs, SerializerOptions, cancellationToken).ConfigureAwait(false);
            // A file holding JSON null or no entries property gives an empty dictionary.
            return dto?.Entries ?? new Dictionary<string, ReleaseDateEntry>();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load release dates snapshot");
            return new Dictionary<string, ReleaseDateEntry>();
        }
    }

    public async Task SaveAsync(IReadOnlyDictionary<string, ReleaseDateEntry> snapshot, CancellationToken cancellationToken)
    {
        try
        {
            var folder = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);

            var dto = new ReleaseDatesDto
            {
                Entries = snapshot as Dictionary<string, ReleaseDateEntry> ?? snapshot.ToDictionary(kv => kv.Key, kv => kv.Value)
            };

            // Serializing into a separate file means a failure partway leaves the previous
            // snapshot file untouched.
            var tmp = _path + ".tmp";
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(fs, dto, SerializerOptions, cancellationToken).ConfigureAwait(false);
            }

            File.Copy(tmp, _path, overwrite: true);
            File.Delete(tmp);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save release dates snapshot");
        }
    }

    private sealed class ReleaseDatesDto
    {
        public Dictionary<string, ReleaseDateEntry> Entries { get; set; } = new();
    }
}

/// <summary>
/// ReleaseDateString holds a yyyy-MM-dd date or "TBA" as produced by ReleaseDelayDetector, and
/// LastSeenUtc holds the fetch time of the last batch containing the game.
/// </summary>
public sealed record ReleaseDateEntry
{
    public string? ReleaseDateString { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
}
