/*
 * Holds a fixed list of domains and reports whether a given domain equals one of them or is a
 * subdomain of one. BuildRouteSuffixes returns a fresh copy of that list.
 */
namespace TelroRex.Core;

/// <summary>
/// Kimi / Moonshot 相关域名后缀，需经代理出口访问。
/// </summary>
internal static class KimiRouteDomains
{
    public const string CountryCode = "HK";

    public static string[] BuildRouteSuffixes()
    {
        return Domains.ToArray();
    }

    public static bool RequiresTunnel(string raw)
    {
        // For example, "*.api.kimi.com," is cut down to "api.kimi.com", which ends with
        // ".kimi.com" and therefore matches.
        var domain = raw.Trim().TrimEnd(',').TrimStart('*').TrimStart('.').TrimEnd('.');
        return Domains.Any(required =>
            domain.Equals(required, StringComparison.OrdinalIgnoreCase)
            || domain.EndsWith("." + required, StringComparison.OrdinalIgnoreCase));
    }

    private static readonly string[] Domains =
    [
        "kimi.com",
        "kimi.ai",
        "kimi.agents",
        "moonshot.cn",
        "moonshotai.cn",
        "moonshotai.com",
        "msh.team",
    ];
}
