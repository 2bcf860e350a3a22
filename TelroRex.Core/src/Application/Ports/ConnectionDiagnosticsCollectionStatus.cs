/*
 * Lists the possible results of one attempt to collect connection diagnostics.
 */
namespace TelroRex.Core.Application.Ports;

public enum ConnectionDiagnosticsCollectionStatus
{
    Collected,
    Unavailable,
    Timeout,
    Unsupported,
    Invalid,
    TooLarge,
}
