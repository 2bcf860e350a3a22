using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

public interface IGameBoostConfigBuilder
{
    /// <summary>
    /// Builds the Game Boost config for a connection to the given main server.
    /// </summary>
    Task<GameBoostBuildResult> BuildAsync(
        VpnServerEntity mainServer,
        ConnectionCredentials mainCredentials,
        bool allowDedicatedGameBoostServer = true,
        CancellationToken cancellationToken = default);
}
