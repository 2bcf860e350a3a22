namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Outcome of one token refresh; RevokeReason is set when the session can't be refreshed again.
/// </summary>
public sealed record AuthRefreshExecutionResult(
    bool IsSuccess,
    string? AccessToken = null,
    SessionRevokeReason? RevokeReason = null);
