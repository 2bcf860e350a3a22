/*
 * Immutable profile record with init-only properties; creating one without setting every required
 * member fails to compile.
 */
using System;

namespace ValreDor.GameBoost.Shared.Profiles;

public sealed record GameBoostProfileDto
{
    public required int SchemaVersion { get; init; }
    public required Guid ProfileId { get; init; }
    public required string Name { get; init; }
    public required string ExePath { get; init; }
    public required bool Enabled { get; init; }

    public int? ProxyPort { get; init; }

    public string? GameServerId { get; init; }
    public string? GameServerEndpoint { get; init; }

    public required GameBoostProtocolFlags Protocols { get; init; }

    /// <summary>
    /// Neither timestamp is required, so an unset one is default(DateTimeOffset), which is
    /// DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
