namespace TelroRex.Core.Infrastructure.DnsFiltering;

/// <summary>
/// Ad and tracker domains blocked when ad blocking is on, as Pi-hole style domain suffixes.
/// </summary>
public static class PiHoleDomainList
{
    public static readonly IReadOnlyList<string> BuiltInBlockSuffixes =
    [
        "doubleclick.net",
        "googlesyndication.com",
        "googleadservices.com",
        "adservice.google.com",
        "google-analytics.com",
        "adnxs.com",
        "taboola.com",
        "outbrain.com",
        "criteo.com",
        "scorecardresearch.com",
        "moatads.com",
        "adform.net",
    ];
}
