/*
 * Immutable request, response and status records for managing profiles; the list response carries
 * GameBoostProfileDto values, while the status record names enabled profiles only by Guid.
 */
using ValreDor.GameBoost.Shared;
using System;
using System.Collections.Generic;

namespace ValreDor.GameBoost.Shared.Profiles;

public sealed record ListProfilesRequest
{
    /// <summary>
    /// Defaults to true, so a request built without setting it also asks for disabled profiles.
    /// </summary>
    public bool IncludeDisabled { get; init; } = true;
}

public sealed record ListProfilesResponse
{
    public required IReadOnlyList<GameBoostProfileDto> Profiles { get; init; }
}

public sealed record GameBoostStatusDto
{
    public required DateTimeOffset Timestamp { get; init; }
    public required bool ServiceRunning { get; init; }
    public required bool ProxyRunning { get; init; }
    public required int ProxyPort { get; init; }
    /// <summary>
    /// Required but nullable: the initializer must name it, yet null is accepted.
    /// </summary>
    public required int? ProxyPid { get; init; }

    public required bool DriverInstalled { get; init; }
    public required string? DriverVersion { get; init; }

    public required IReadOnlyList<Guid> EnabledProfiles { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
}

public sealed record GameBoostDiagnosticsDto
{
    public required DateTimeOffset Timestamp { get; init; }
    public required string DiagnosticsId { get; init; }
    public required string OutputPath { get; init; }
}
