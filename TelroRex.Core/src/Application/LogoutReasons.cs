/*
 * Holds fixed dotted string keys, each naming why a session was logged out, grouped by the step
 * that ended it: restore, access revocation or refresh.
 */
namespace TelroRex.Core.Application;

public static class LogoutReasons
{
    public const string RestoreMissingRefreshToken = "logout.restore.missing_refresh_token";
    public const string RestoreTerminal401 = "logout.restore.terminal_401";
    public const string RestoreTerminal403Revoke = "logout.restore.terminal_403_revoke";
    public const string RestoreTerminal403Unknown = "logout.restore.terminal_403_unknown";
    public const string AccessRevokedExplicitCode = "logout.access_revoked.explicit_code";
    public const string RefreshTerminal = "logout.refresh.terminal";
}
