/*
 * Counts of diagnostic targets: total, attempted, passed and skipped.
 */
namespace TelroRex.Core.Infrastructure.Direct;

public sealed record DirectDiagnosticCoverage(
    int Total,
    int Attempted,
    int Passed,
    int Skipped);
