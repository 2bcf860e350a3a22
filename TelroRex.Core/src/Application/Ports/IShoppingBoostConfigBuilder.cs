/*
 * Builds a shopping boost configuration asynchronously from a given main server entity.
 */
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

public interface IShoppingBoostConfigBuilder
{
    Task<ShoppingBoostBuildResult> BuildAsync(
        VpnServerEntity mainServer,
        CancellationToken cancellationToken = default);
}
