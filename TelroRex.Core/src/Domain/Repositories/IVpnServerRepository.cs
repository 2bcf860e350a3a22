using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Domain.Repositories;

public interface IVpnServerRepository
{
    /// <summary>
    /// Returns the server list, from the cache when it is fresh.
    /// </summary>
    Task<IReadOnlyList<VpnServerEntity>> GetAllServersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the server with this id, or null.
    /// </summary>
    Task<VpnServerEntity?> GetServerByIdAsync(string serverId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<VpnServerEntity>> GetServersByCountryAsync(string countryCode, CancellationToken cancellationToken = default);

    Task<VpnServerEntity?> GetBestServerAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The list from the last successful fetch, or null before one; no network I/O.
    /// </summary>
    IReadOnlyList<VpnServerEntity>? GetCachedServers();

    /// <summary>
    /// Fetches the list again, bypassing the cache.
    /// </summary>
    Task<IReadOnlyList<VpnServerEntity>> RefreshServersAsync(CancellationToken cancellationToken = default);
}
