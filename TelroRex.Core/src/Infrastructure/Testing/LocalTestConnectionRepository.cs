/*
 * Hands out connection credentials built from one VLESS profile given at construction, so every
 * server id gets the same host, keys and identifiers. Request and refresh both build a new object
 * from the profile, and warm-up has nothing to prepare.
 */
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Domain.Repositories;

namespace TelroRex.Core.Infrastructure.Testing;

/// <summary>
/// Постоянные VLESS credentials для локального тестового узла.
/// </summary>
public sealed class LocalTestConnectionRepository : IConnectionRepository
{
    private readonly VlessTestProfile _profile;

    public LocalTestConnectionRepository(VlessTestProfile profile)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
    }

    /// <summary>
    /// The server id is not read, so any id yields the profile's credentials.
    /// </summary>
    public Task<ConnectionCredentials> RequestCredentialsAsync(string serverId, CancellationToken cancellationToken = default) =>
        Task.FromResult(CreateCredentials());

    public Task<ConnectionCredentials> RefreshCredentialsAsync(string serverId, CancellationToken cancellationToken = default) =>
        Task.FromResult(CreateCredentials());

    public Task WarmUpAsync(CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>
    /// A new object is built on each call with the expiry set one year after the current UTC time,
    /// so a request and a later refresh differ only in that timestamp.
    /// </summary>
    private ConnectionCredentials CreateCredentials() => new()
    {
        ExpiresAt = DateTime.UtcNow.AddYears(1),
        Vless = new VlessCredentials
        {
            Host = _profile.Host,
            Port = _profile.Port,
            Uuid = _profile.Uuid,
            Flow = _profile.Flow,
            ServerName = _profile.ServerName,
            Fingerprint = _profile.Fingerprint,
            PublicKey = _profile.PublicKey,
            ShortId = _profile.ShortId
        }
    };
}
