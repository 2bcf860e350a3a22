namespace TelroRex.Core.Infrastructure.Direct;

/// <summary>
/// One diagnostic test result; Attempts and AttemptsPassed both default to 1.
/// </summary>
public sealed record DirectDiagnosticOutcome(
    string Kind,
    string Status,
    ulong ElapsedMs,
    string Reason,
    ushort? HttpStatus,
    bool HandshakeOk,
    bool TransferOk,
    int AddressesChecked,
    int Attempts = 1,
    int AttemptsPassed = 1);
