/*
 * Builds a route configuration asynchronously from a given main server entity.
 */
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

public interface IKimiRouteConfigBuilder
{
    Task<KimiRouteBuildResult> BuildAsync(
        VpnServerEntity mainServer,
        CancellationToken cancellationToken = default);
}
