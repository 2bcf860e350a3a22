/*
 * Codes for why a connection was denied, ending with Other.
 */
namespace TelroRex.Core.Application.UseCases;

public enum ConnectionDeniedCode
{
    UserBlocked,
    RateLimitExceeded,
    MarathonUdpUnavailable,
    Other,
}
