/*
 * Checks whether visited-domain reporting is enabled, and reports a batch of domains tagged with a
 * source string.
 */
namespace TelroRex.Core.Application.Ports;

public interface IVisitedDomainReporter
{
    Task<bool> IsVisitedDomainReportingEnabledAsync(
        CancellationToken cancellationToken = default);

    Task ReportVisitedDomainsAsync(
        IReadOnlyCollection<string> domains,
        string source,
        CancellationToken cancellationToken = default);
}
