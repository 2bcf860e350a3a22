/*
 * Defines a versioned IPC envelope: a request carries a version, an id, a type name and a typed
 * payload. A response carries the same version and id fields, a success flag, optional error
 * details and an optional payload.
 */
using ValreDor.GameBoost.Shared.Profiles;

namespace ValreDor.GameBoost.Shared.Ipc;

public sealed record IpcRequest<TPayload>
{
    public required int Version { get; init; }

    public required Guid RequestId { get; init; }

    public required string Type { get; init; }

    public required TPayload Payload { get; init; }
}

public sealed record IpcResponse<TPayload>
{
    public required int Version { get; init; }

    public required Guid RequestId { get; init; }

    public required bool Success { get; init; }

    /// <summary>
    /// ErrorCode and ErrorMessage are nullable and not required, so a response can leave them out;
    /// Success alone states the outcome.
    /// </summary>
    public IpcErrorCode? ErrorCode { get; init; }

    public string? ErrorMessage { get; init; }

    public TPayload? Payload { get; init; }
}

public enum IpcErrorCode
{
    /// <summary>
    /// The codes are grouped by hundreds: 1xx for version or request problems, 2xx for profile
    /// problems, 3xx for service or driver problems. Unknown is 0, the enum default.
    /// </summary>
    Unknown = 0,
    UnsupportedVersion = 100,
    InvalidRequest = 101,
    NotAuthorized = 102,
    ProfileNotFound = 200,
    ProfileInvalid = 201,
    Conflict = 202,
    ServiceUnavailable = 300,
    DriverNotInstalled = 301,
    ProxyNotRunning = 302,
    WfpEngineError = 303,
}

public static class IpcMessageTypes
{
    /// <summary>
    /// nameof makes each constant's value equal to its own name; for example, ListProfiles is
    /// "ListProfiles".
    /// </summary>
    public const string ListProfiles = nameof(ListProfiles);
    public const string AddOrUpdateProfile = nameof(AddOrUpdateProfile);
    public const string EnableProfile = nameof(EnableProfile);
    public const string DisableProfile = nameof(DisableProfile);
    public const string RemoveProfile = nameof(RemoveProfile);
    public const string GetStatus = nameof(GetStatus);
    public const string CollectDiagnostics = nameof(CollectDiagnostics);
}
