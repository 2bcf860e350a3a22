/*
 * Keeps one fixed set of captcha domains and serves it as route suffixes, as dot-prefixed proxy
 * suffixes, and as a match test for raw host entries.
 */
using System;
using System.Linq;

namespace TelroRex.Core;
internal static class CaptchaPrivacyRouting
{
    private static readonly string[] Domains =
    {
        "www.google.com", "www.google.ru", "gstatic.com", "recaptcha.net", "hcaptcha.com", "challenges.cloudflare.com"
    };

    internal static string[] BuildRouteSuffixes() => Domains.ToArray();

    internal static string[] BuildProxyOnlySuffixes() => Domains
        .SelectMany(domain => new[] { domain, "." + domain })
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    internal static bool RequiresTunnel(string raw)
    {
        // Strips spaces, a trailing comma, leading stars and dots. For example, " *.recaptcha.net,
        // " becomes "recaptcha.net" and matches exactly, while bare "google.com" matches nothing.
        var domain = raw.Trim().TrimEnd(',').TrimStart('*').TrimStart('.').TrimEnd('.');
        return Domains.Any(required => domain.Equals(required, StringComparison.OrdinalIgnoreCase) ||
                                      domain.EndsWith("." + required, StringComparison.OrdinalIgnoreCase));
    }
}
