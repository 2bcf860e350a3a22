/*
 * Measures TCP latency to VPN servers and picks one for gaming by lowest ping. SelectServerAsync
 * filters to available servers, calls MeasureServersAsync, and ranks the servers using the
 * returned latencies. Each server's measurement goes through MeasureServerAsync, which shares a
 * per-instance cache keyed by server Id ignoring case. Failed pings are cached too, so any server
 * is pinged at most once per cache window unless two calls race before the first result is stored.
 */
using System.Collections.Concurrent;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace TelroRex.Services.Networking;

public sealed class GameServerSelector : IGameServerSelector
{
    /// <summary>
    /// Cached results, including failures stored with a null ping, are reused while no older than
    /// this.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(3);

    private readonly IPingService _pingService;
    private readonly ILogger<GameServerSelector> _logger;
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caps concurrent pings at four across all calls on this instance; cache hits skip it.
    /// </summary>
    private readonly SemaphoreSlim _parallelism = new(4, 4);

    public GameServerSelector(IPingService pingService, ILogger<GameServerSelector> logger)
    {
        _pingService = pingService ?? throw new ArgumentNullException(nameof(pingService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<IReadOnlyDictionary<string, GameServerLatency>> MeasureServersAsync(
        IReadOnlyList<VpnServerEntity> servers,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(servers);

        // Servers with a blank Id are skipped and so are missing from the result. Two Ids equal
        // when ignoring case would make ToDictionary throw.
        var tasks = servers
            .Where(static server => !string.IsNullOrWhiteSpace(server.Id))
            .Select(server => MeasureServerAsync(server, cancellationToken))
            .ToArray();

        var measurements = await Task.WhenAll(tasks).ConfigureAwait(false);
        return measurements.ToDictionary(static latency => latency.ServerId, StringComparer.OrdinalIgnoreCase);
    }

    public async Task<GameServerSelectionResult> SelectServerAsync(
        IReadOnlyList<VpnServerEntity> servers,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(servers);

        var availableServers = servers.Where(static server => server.IsAvailable()).ToArray();
        if (availableServers.Length == 0)
        {
            return new GameServerSelectionResult(
                null,
                new Dictionary<string, GameServerLatency>(),
                "No available servers.");
        }

        var latencies = await MeasureServersAsync(availableServers, cancellationToken).ConfigureAwait(false);

        // Unmeasured or failed servers sort as int.MaxValue. For example, A at 40 ms wins over B
        // (failed) and C (no entry); B and C then tie and are ordered by higher score, then by
        // name.
        var selected = availableServers
            .OrderBy(server => latencies.TryGetValue(server.Id, out var latency)
                ? latency.PingMilliseconds ?? int.MaxValue
                : int.MaxValue)
            .ThenByDescending(static server => server.CalculateScore())
            .ThenBy(static server => server.Name, StringComparer.CurrentCultureIgnoreCase)
            .FirstOrDefault();

        // The fallback reason means the winner had no ping, so every server was unmeasured or
        // failed.
        var reason = selected is null
            ? "No server could be selected."
            : latencies.TryGetValue(selected.Id, out var selectedLatency) && selectedLatency.PingMilliseconds is int ping
                ? $"Lowest measured ping: {ping} ms"
                : "Fallback to best available server score.";

        return new GameServerSelectionResult(selected, latencies, reason);
    }

    private async Task<GameServerLatency> MeasureServerAsync(VpnServerEntity server, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        if (_cache.TryGetValue(server.Id, out var cached) && now - cached.MeasuredAtUtc <= CacheTtl)
        {
            return new GameServerLatency(server.Id, cached.PingMilliseconds, true, cached.MeasuredAtUtc);
        }

        // WaitAsync sits before the try, so a cancelled wait never reaches the Release in finally.
        await _parallelism.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            now = DateTimeOffset.UtcNow;
            // Re-checked after the wait because another call may have stored a fresh result
            // meanwhile.
            if (_cache.TryGetValue(server.Id, out cached) && now - cached.MeasuredAtUtc <= CacheTtl)
            {
                return new GameServerLatency(server.Id, cached.PingMilliseconds, true, cached.MeasuredAtUtc);
            }

            // A port of zero or below falls back to 443.
            var port = server.Port > 0 ? server.Port : 443;
            var ping = await _pingService.TcpPingAsync(server.Endpoint, port, PingTimeout, cancellationToken).ConfigureAwait(false);
            var entry = new CacheEntry(ping, DateTimeOffset.UtcNow);
            _cache[server.Id] = entry;
            return new GameServerLatency(server.Id, ping, false, entry.MeasuredAtUtc);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates and is not cached as a failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to measure game server latency for {ServerId}", server.Id);
            // Caching the failure stops a dead server from being re-pinged within the cache
            // window.
            var entry = new CacheEntry(null, DateTimeOffset.UtcNow);
            _cache[server.Id] = entry;
            return new GameServerLatency(server.Id, null, false, entry.MeasuredAtUtc);
        }
        finally
        {
            _parallelism.Release();
        }
    }

    private sealed record CacheEntry(int? PingMilliseconds, DateTimeOffset MeasuredAtUtc);
}
