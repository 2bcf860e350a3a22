/*
 * Recognizes Steam traffic by domain suffix and Steam client processes by executable name, both
 * compared case-insensitively.
 */
namespace TelroRex.Core;

internal static class SteamRouting
{
    internal static readonly string[] DomainSuffixes =
    ["steampowered.com", "steamcommunity.com", "steamstatic.com", "steamcontent.com", "steamserver.net", "steamgames.com"];

    internal static readonly string[] ProcessNames =
    ["steam.exe", "steamwebhelper.exe", "steamservice.exe"];

    internal static bool IsDomain(string value)
    {
        // Wildcards and edge dots are stripped first, so "*.store.steampowered.com." matches,
        // while "notsteampowered.com" does not, since a suffix must follow a dot.
        var domain = value.Trim().TrimStart('*', '.').TrimEnd('.');
        return DomainSuffixes.Any(suffix => domain.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
                                            domain.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase));
    }

    internal static bool IsProcess(string value) => ProcessNames.Contains(value, StringComparer.OrdinalIgnoreCase);
}
