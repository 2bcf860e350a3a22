/*
 * Persists one NewsFeedSnapshot as camelCase JSON in news.json under the TelroRex cache folder in
 * local application data. LoadAsync returns null when the file is absent or anything fails.
 * SaveAsync writes a temporary file first and then copies it over the cache. Both methods log
 * failures at debug level and swallow them, including cancellation, so callers never see an
 * exception.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TelroRex.Services.News;

public sealed class NewsCacheFileStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private readonly ILogger<NewsCacheFileStore> _logger;
    private readonly string _cachePath;

    public NewsCacheFileStore(ILogger<NewsCacheFileStore> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroRex", "cache");
        _cachePath = Path.Combine(root, "news.json");
    }

    public async Task<NewsFeedSnapshot?> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            // An absent file is the normal first-run case and returns null without logging.
            if (!File.Exists(_cachePath))
                return null;

            await using var fs = new FileStream(_cachePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return await JsonSerializer.DeserializeAsync<NewsFeedSnapshot>(fs, SerializerOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load News cache from disk");
            return null;
        }
    }

    public async Task SaveAsync(NewsFeedSnapshot snapshot, CancellationToken cancellationToken)
    {
        try
        {
            var dir = Path.GetDirectoryName(_cachePath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            // Serializing into a temp file means a failure partway leaves the previous cache
            // intact. The using block closes the stream before the copy.
            var tmp = _cachePath + ".tmp";
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                await JsonSerializer.SerializeAsync(fs, snapshot, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false);

            // The copy overwrites the cache before the temp file is deleted. If the delete fails,
            // the error is logged, but the cache is already updated.
            File.Copy(tmp, _cachePath, overwrite: true);
            File.Delete(tmp);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save News cache to disk");
        }
    }
}
