/*
 * Presents one server entity, supplied at construction, as the full list, the best server and the
 * cached list. Lookups by id can only return that entity or null.
 */
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Domain.Repositories;

namespace TelroRex.Core.Infrastructure.Testing;

/// <summary>
/// Один локальный VPN-узел для подключения без бэкенда.
/// </summary>
public sealed class LocalTestVpnServerRepository : IVpnServerRepository
{
    private readonly VpnServerEntity _server;

    public LocalTestVpnServerRepository(VpnServerEntity server)
    {
        _server = server ?? throw new ArgumentNullException(nameof(server));
    }

    public Task<IReadOnlyList<VpnServerEntity>> GetAllServersAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<VpnServerEntity>>(new[] { _server });

    /// <summary>
    /// The id is compared case-insensitively, so "DE-1" finds a server whose id is "de-1"; any
    /// other id gives null.
    /// </summary>
    public Task<VpnServerEntity?> GetServerByIdAsync(string serverId, CancellationToken cancellationToken = default) =>
        Task.FromResult(string.Equals(serverId, _server.Id, StringComparison.OrdinalIgnoreCase) ? _server : null);

    /// <summary>
    /// The country code is not read; the result is always an empty list.
    /// </summary>
    public Task<IReadOnlyList<VpnServerEntity>> GetServersByCountryAsync(string countryCode, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<VpnServerEntity>>(Array.Empty<VpnServerEntity>());

    public Task<VpnServerEntity?> GetBestServerAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<VpnServerEntity?>(_server);

    /// <summary>
    /// A new one-element array is built on each call, so the cached list is never null or empty.
    /// </summary>
    public IReadOnlyList<VpnServerEntity>? GetCachedServers() => new[] { _server };

    /// <summary>
    /// Nothing can be reloaded, so a refresh returns the same one-server list as
    /// GetAllServersAsync.
    /// </summary>
    public Task<IReadOnlyList<VpnServerEntity>> RefreshServersAsync(CancellationToken cancellationToken = default) =>
        GetAllServersAsync(cancellationToken);
}
