/*
 * Recognizes Battle.net and Blizzard traffic by host name or executable name, matching fixed
 * suffix and process lists case-insensitively.
 */
namespace TelroRex.Core;

internal static class BattleNetRouting
{
    internal static readonly string[] DomainSuffixes =
    ["battle.net", "blizzard.com"];

    internal static readonly string[] ProcessNames =
    ["Battle.net.exe", "Battle.net Helper.exe", "Blizzard Battle.net.exe"];

    internal static bool IsDomain(string value)
    {
        // Strips wildcard and dot prefixes and a trailing dot, so "*.us.battle.net." becomes
        // "us.battle.net" and matches by its ".battle.net" ending, while "notbattle.net" matches
        // neither test.
        var domain = value.Trim().TrimStart('*', '.').TrimEnd('.');
        return DomainSuffixes.Any(suffix => domain.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
                                            domain.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase));
    }

    internal static bool IsProcess(string value) => ProcessNames.Contains(value, StringComparer.OrdinalIgnoreCase);
}
