using TelroRex.Core.Domain.Entities;

using TelroRex.Core.Domain.Repositories;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Use case for fetching available VPN servers.
/// </summary>
public sealed class GetAvailableServersUseCase {
    private readonly IVpnServerRepository _serverRepository;
    private readonly ILogger<GetAvailableServersUseCase> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GetAvailableServersUseCase"/> class.
    /// </summary>
    /// <param name="serverRepository">Server repository (not null).</param>
    /// <param name="logger">Logger (not null).</param>
    /// <exception cref="ArgumentNullException">Thrown when any parameter is null.</exception>
    public GetAvailableServersUseCase(
        IVpnServerRepository serverRepository,
        ILogger<GetAvailableServersUseCase> logger) {
        _serverRepository = serverRepository ?? throw new ArgumentNullException(nameof(serverRepository));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets all available servers for connection, ordered by score (descending).
    /// </summary>
    /// <param name="criteria">Optional filter criteria.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Read-only collection of available servers.</returns>
    public Task<IReadOnlyList<VpnServerEntity>> ExecuteAsync(
        ServerFilterCriteria? criteria = null,
        CancellationToken cancellationToken = default) {
        // Delegates to the overload with forceRefresh false, so this path reads through the
        // repository's normal lookup rather than forcing a refresh.
        return ExecuteAsync(forceRefresh: false, criteria, cancellationToken);
    }

    /// <summary>
    /// Returns the cached server list from the last successful fetch.
    /// Does not perform any network I/O.
    /// </summary>
    public IReadOnlyList<VpnServerEntity> GetCachedAvailableServers() {
        IReadOnlyList<VpnServerEntity>? cached = _serverRepository.GetCachedServers();

        // A null cache yields an empty array rather than null, so callers can enumerate the result
        // before any fetch has succeeded.
        return cached?
            .Where(s => s.IsAvailable())
            .OrderByDescending(s => s.CalculateScore())
            .ToArray() ?? Array.Empty<VpnServerEntity>();
    }

    /// <summary>
    /// Gets available servers for connection, with control over refreshing the server list.
    /// </summary>
    /// <param name="forceRefresh">When true, <see cref="IVpnServerRepository.RefreshServersAsync"/> is used.</param>
    /// <param name="criteria">Optional filter criteria.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<IReadOnlyList<VpnServerEntity>> ExecuteAsync(
        bool forceRefresh,
        ServerFilterCriteria? criteria = null,
        CancellationToken cancellationToken = default) {
        try {
            _logger.LogInformation("Fetching available servers");

            // Only the forceRefresh flag chooses the repository call; filtering and ordering below
            // are the same for both sources.
            IReadOnlyList<VpnServerEntity> allServers = forceRefresh
                ? await _serverRepository.RefreshServersAsync(cancellationToken).ConfigureAwait(false)
                : await _serverRepository.GetAllServersAsync(cancellationToken).ConfigureAwait(false);

            // Unavailable servers are dropped before the criteria run, so a filter can never bring
            // them back.
            List<VpnServerEntity> available = allServers
                .Where(s => s.IsAvailable())
                .ToList();

            if (criteria is not null) {
                available = ApplyFilterCriteria(available, criteria);
            }

            // Sorting runs after filtering so the score is computed only for servers that survive,
            // and the highest score comes first.
            available = available
                .OrderByDescending(s => s.CalculateScore())
                .ToList();

            _logger.LogInformation("Found {Count} available servers", available.Count);

            // The list is wrapped read-only so callers cannot add or remove entries through the
            // returned collection.
            return available.AsReadOnly();
        }
        catch (Exception ex) {
            // The error is logged and rethrown unchanged; unlike the feature use cases, this one
            // does not turn failures into a result object.
            _logger.LogError(ex, "Failed to fetch available servers");
            throw;
        }
    }

    /// <summary>
    /// Filters are applied in sequence and each narrows the previous result, so a server must meet
    /// every criterion that is set.
    /// </summary>
    private static List<VpnServerEntity> ApplyFilterCriteria(
        List<VpnServerEntity> servers,
        ServerFilterCriteria criteria) {
        // Filter by country
        if (!string.IsNullOrWhiteSpace(criteria.CountryCode)) {
            // The country match is an ordinal, case-sensitive string comparison, so "us" does not
            // match "US".
            servers = servers
                .Where(s => s.CountryCode == criteria.CountryCode)
                .ToList();
        }

        // Filter by protocol
        if (criteria.RequiredProtocol.HasValue) {
            servers = servers
                .Where(s => s.SupportedProtocols.Contains(criteria.RequiredProtocol.Value))
                .ToList();
        }

        // Filter by ping threshold
        if (criteria.MaxPingMilliseconds.HasValue) {
            // A server with no measured ping is excluded whenever a ping limit is set, even a very
            // large one. The limit is inclusive: with a limit of 50, a 50 ms server stays.
            servers = servers
                .Where(s => s.PingMilliseconds.HasValue &&
                            s.PingMilliseconds.Value <= criteria.MaxPingMilliseconds.Value)
                .ToList();
        }

        return servers;
    }
}

/// <summary>
/// Filter criteria for server selection.
/// </summary>
public sealed record ServerFilterCriteria {
    /// <summary>
    /// Gets or initializes the preferred country code (optional).
    /// </summary>
    public string? CountryCode { get; init; }

    /// <summary>
    /// Gets or initializes the required protocol (optional).
    /// </summary>
    public VpnProtocol? RequiredProtocol { get; init; }

    /// <summary>
    /// Gets or initializes the maximum ping in milliseconds (optional).
    /// </summary>
    public int? MaxPingMilliseconds { get; init; }
}
