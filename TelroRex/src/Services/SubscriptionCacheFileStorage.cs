/*
 * Keeps one subscription snapshot as a single JSON file in a TelroRex folder under the user's
 * local application data directory. SaveAsync copies a SubscriptionInfo into a private DTO,
 * storing dates as Unix seconds along with the time of saving. LoadAsync reverses that copy, and
 * returns null when the file is missing, unreadable, lacks a plan type, or is older than seven
 * days. The three async methods catch every exception and log a warning instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Services;

/// <summary>
/// File-based subscription cache.
/// Stored in %LOCALAPPDATA%\TelroRex\subscription-cache.json
/// </summary>
public sealed class SubscriptionCacheFileStorage : ISubscriptionCacheStorage
{
    private readonly string _filePath;
    private readonly ILogger<SubscriptionCacheFileStorage> _logger;
    /// <summary>
    /// Age limit counted from SavedAtUnix, not from EndDate, so a cache saved eight days ago is
    /// dropped even if the plan's end date lies in the future.
    /// </summary>
    private static readonly TimeSpan MaxStale = TimeSpan.FromDays(7);

    public SubscriptionCacheFileStorage(ILogger<SubscriptionCacheFileStorage> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroRex");
        // This does nothing if the folder already exists, and creating it here lets SaveAsync
        // write without checking for it.
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "subscription-cache.json");
    }

    public async Task<SubscriptionInfo?> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(_filePath, cancellationToken).ConfigureAwait(false);
            var dto = JsonSerializer.Deserialize<SubscriptionCacheDto>(json);
            // A JSON literal null yields a null dto. A file without PlanType keeps the DTO's ""
            // default, so both cases count as no cache.
            if (dto is null || string.IsNullOrWhiteSpace(dto.PlanType))
            {
                return null;
            }

            // Check if cache is too old
            var savedTime = DateTimeOffset.FromUnixTimeSeconds(dto.SavedAtUnix);
            // The comparison is strict, so an entry exactly seven days old is still used, while
            // one saved seven days and one hour ago returns null.
            if (DateTime.UtcNow - savedTime.UtcDateTime > MaxStale)
            {
                _logger.LogDebug("Subscription cache expired (saved {Age} ago)", DateTime.UtcNow - savedTime.UtcDateTime);
                return null;
            }

            // EndDate comes back as a UTC DateTime with whole seconds only, because it was stored
            // as Unix seconds.
            var info = new SubscriptionInfo
            {
                PlanType = dto.PlanType,
                PlanSku = dto.PlanSku,
                PlanName = dto.PlanName,
                EndDate = DateTimeOffset.FromUnixTimeSeconds(dto.EndDateUnix).UtcDateTime,
                MaxConnections = dto.MaxConnections,
                ServerAccessLevel = dto.ServerAccessLevel,
                HasPrioritySupport = dto.HasPrioritySupport,
                Email = dto.Email
            };

            _logger.LogDebug("Loaded subscription from cache: Plan={Plan}", info.PlanType);
            return info;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load subscription cache");
            return null;
        }
    }

    public async Task SaveAsync(SubscriptionInfo info, CancellationToken cancellationToken = default)
    {
        try
        {
            // EndDate is read as UTC. If its Kind is Local and the machine's offset is not zero,
            // the DateTimeOffset constructor throws, the catch logs it, and the old file stays.
            var dto = new SubscriptionCacheDto
            {
                PlanType = info.PlanType,
                PlanSku = info.PlanSku,
                PlanName = info.PlanName,
                EndDateUnix = new DateTimeOffset(info.EndDate, TimeSpan.Zero).ToUnixTimeSeconds(),
                MaxConnections = info.MaxConnections,
                ServerAccessLevel = info.ServerAccessLevel,
                HasPrioritySupport = info.HasPrioritySupport,
                Email = info.Email,
                SavedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };

            var json = JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = false });
            // The whole file is replaced on each save, so only the latest snapshot is kept.
            await File.WriteAllTextAsync(_filePath, json, cancellationToken).ConfigureAwait(false);
            _logger.LogDebug("Saved subscription to cache");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save subscription cache");
        }
    }

    /// <summary>
    /// Runs synchronously and ignores the token, and a missing file is a no-op.
    /// </summary>
    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
                _logger.LogDebug("Cleared subscription cache");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear subscription cache");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// These property names are the JSON keys under default serializer options, so renaming one
    /// makes existing files load that field at its default value.
    /// </summary>
    private sealed class SubscriptionCacheDto
    {
        public string PlanType { get; set; } = "";
        public string? PlanSku { get; set; }
        public string? PlanName { get; set; }
        public long EndDateUnix { get; set; }
        public int MaxConnections { get; set; }
        public int ServerAccessLevel { get; set; }
        public bool HasPrioritySupport { get; set; }
        public string? Email { get; set; }
        public long SavedAtUnix { get; set; }
    }
}
