/*
 * Requests or refreshes connection credentials for a server id, and offers a warm-up call that
 * takes no server and returns nothing.
 */
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Domain.Repositories;

public interface IConnectionRepository
{
    Task<ConnectionCredentials> RequestCredentialsAsync(
        string serverId,
        CancellationToken cancellationToken = default);

    Task<ConnectionCredentials> RefreshCredentialsAsync(
        string serverId,
        CancellationToken cancellationToken = default);

    Task WarmUpAsync(CancellationToken cancellationToken = default);
}
