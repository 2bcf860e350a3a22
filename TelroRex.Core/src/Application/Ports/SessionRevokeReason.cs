/*
 * Reasons a session is revoked, as passed to ClearSessionAndNotifyRevoked.
 */
namespace TelroRex.Core.Application.Ports;

public enum SessionRevokeReason
{
    InvalidAccessToken,
    RefreshTokenRevoked,
    UserBlocked,
    DeviceRevoked,
    UnknownAuthFailure,
}
