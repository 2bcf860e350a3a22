/*
 * Carries a built Shopping Boost config, an optional effective server, and an optional warning.
 */
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

public sealed record ShoppingBoostBuildResult(
    ShoppingBoostConfig Config,
    VpnServerEntity? EffectiveServer,
    string? WarningMessage);
