/*
 * Resolves CheapShark store IDs to display names from the /stores JSON array, fetched through the
 * shared downloader. The first lookup goes through GetMapAsync, which tries the on-disk JSON
 * cache, then the network. The disk copy is accepted only while it is younger than the TTL. A
 * downloaded map is parsed, kept in _cached and written back to disk with a fresh timestamp. Both
 * public methods read that same dictionary, so after a completed lookup no further I/O happens in
 * the instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TelroRex.Services.News;

/// <summary>
/// CheapShark <c>/stores</c> catalog: <c>storeID</c> → human-readable <c>storeName</c>.
/// Cached on disk.
/// </summary>
internal sealed class CheapSharkStoreCatalog
{
    private static readonly Uri StoresEndpoint = new("https://www.cheapshark.com/api/1.0/stores", UriKind.Absolute);

    /// <summary>
    /// Camel case gives the disk file the properties fetchedAt and stores, and the int keys of
    /// Stores are written as JSON property-name strings.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    /// <summary>
    /// Disk cache shape: the stores map plus the UTC time it was downloaded, which LoadDiskAsync
    /// compares against _ttl.
    /// </summary>
    private sealed record CatalogFile
    {
        public required DateTimeOffset FetchedAt { get; init; }

        public required Dictionary<int, string> Stores { get; init; }
    }

    private readonly NewsHttpDownloader _downloader;
    private readonly ILogger<CheapSharkStoreCatalog> _logger;
    private readonly TimeSpan _ttl;
    /// <summary>
    /// Null until a lookup completes, whether with data or with an empty map after a failure; once
    /// set it is returned as is.
    /// </summary>
    private Dictionary<int, string>? _cached;

    public CheapSharkStoreCatalog(NewsHttpDownloader downloader, ILogger<CheapSharkStoreCatalog> logger, TimeSpan ttl)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _ttl = ttl;
    }

    public async Task<IReadOnlyDictionary<int, string>> GetAllAsync(CancellationToken ct)
        => await GetMapAsync(ct).ConfigureAwait(false);

    public async Task<string?> GetStoreNameAsync(int storeId, CancellationToken ct)
    {
        // Zero and negative IDs get null without touching the cache, so they never trigger a
        // download.
        if (storeId <= 0)
            return null;
        var map = await GetMapAsync(ct).ConfigureAwait(false);
        return map.TryGetValue(storeId, out var name) ? name : null;
    }

    /// <summary>
    /// Lookup order is the in-memory map, then the disk file if it is still within the TTL, then
    /// the network. Every path but a cancellation by the caller leaves _cached set, so later calls
    /// never go to disk or network again in this instance.
    /// </summary>
    private async Task<Dictionary<int, string>> GetMapAsync(CancellationToken ct)
    {
        if (_cached is not null)
            return _cached;

        // An unreadable, malformed or expired disk file falls through to the network path.
        try
        {
            var disk = await LoadDiskAsync(ct).ConfigureAwait(false);
            if (disk is not null)
            {
                _cached = disk;
                return disk;
            }
        }
        catch
        {
            /* ignore */
        }

        try
        {
            var raw = await _downloader.DownloadBytesAsync(StoresEndpoint, ct).ConfigureAwait(false);
            var map = Parse(raw);
            _cached = map;
            await SaveDiskAsync(map, ct).ConfigureAwait(false);
            return map;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The empty map is cached too, so after a failed download every name resolves to null
            // for the life of this instance; a failed save keeps the downloaded map.
            _logger.LogDebug(ex, "Failed to load CheapShark store catalog");
            _cached ??= new Dictionary<int, string>();
            return _cached;
        }
    }

    private static string GetCatalogPath()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelroRex",
            "cache");
        // Created on every call so that both the load and the save paths can assume the folder
        // exists; CreateDirectory does nothing if it is already there.
        Directory.CreateDirectory(root);
        return Path.Combine(root, "cheapshark-stores.json");
    }

    private async Task<Dictionary<int, string>?> LoadDiskAsync(CancellationToken ct)
    {
        var path = GetCatalogPath();
        if (!File.Exists(path))
            return null;

        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var doc = await JsonSerializer.DeserializeAsync<CatalogFile>(fs, SerializerOptions, ct).ConfigureAwait(false);
        if (doc is null)
            return null;
        // Example: with a 24-hour TTL, a file fetched 25 hours ago is rejected, and null sends
        // GetMapAsync to the network; the stale file stays until the next save overwrites it.
        if (DateTimeOffset.UtcNow - doc.FetchedAt > _ttl)
            return null;
        return doc.Stores;
    }

    private async Task SaveDiskAsync(Dictionary<int, string> map, CancellationToken ct)
    {
        var path = GetCatalogPath();
        var tmp = path + ".tmp";
        var doc = new CatalogFile { FetchedAt = DateTimeOffset.UtcNow, Stores = map };
        // Serializing to a .tmp file first means an error midway leaves the previous
        // cheapshark-stores.json untouched; only a completed file is copied over it.
        await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            await JsonSerializer.SerializeAsync(fs, doc, SerializerOptions, ct).ConfigureAwait(false);
        File.Copy(tmp, path, overwrite: true);
        File.Delete(tmp);
    }

    private static Dictionary<int, string> Parse(byte[] jsonBytes)
    {
        using var doc = JsonDocument.Parse(jsonBytes);
        // A non-array body yields an empty map, which GetMapAsync caches and saves like real data.
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return new Dictionary<int, string>();

        var map = new Dictionary<int, string>();
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // storeID is read as a JSON string and parsed with the invariant culture. Entries
            // whose ID does not parse or whose name is blank are dropped, and a repeated ID keeps
            // the last name.
            var idRaw = el.TryGetProperty("storeID", out var idEl) ? idEl.GetString() : null;
            var name = el.TryGetProperty("storeName", out var nameEl) ? nameEl.GetString() : null;
            if (int.TryParse(idRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) &&
                !string.IsNullOrWhiteSpace(name))
                map[id] = name.Trim();
        }

        return map;
    }
}
