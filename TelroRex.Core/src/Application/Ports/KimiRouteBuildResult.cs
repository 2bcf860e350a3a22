/*
 * Bundles a built Kimi route config, an optional effective server, and an optional warning.
 */
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

public sealed record KimiRouteBuildResult(
    KimiRouteConfig Config,
    VpnServerEntity? EffectiveServer,
    string? WarningMessage);
