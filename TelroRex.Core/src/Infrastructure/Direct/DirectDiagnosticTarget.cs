namespace TelroRex.Core.Infrastructure.Direct;

/// <summary>
/// Per-host diagnostic results, noting whether an IP override or reference DNS was used.
/// </summary>
public sealed record DirectDiagnosticTarget(
    string Host,
    bool IpOverrideUsed,
    IReadOnlyList<DirectDiagnosticOutcome> Tests,
    bool ReferenceDnsUsed = false);
