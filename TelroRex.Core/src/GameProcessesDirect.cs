namespace TelroRex.Core;

/// <summary>
/// Game processes with routing of their own: Arknights: Endfield goes direct except its entry hosts.
/// </summary>
internal static class GameProcessesDirect
{
    internal static readonly string[] ArknightsEndfieldProcessNames =
    ["Endfield.exe", "Arknights Endfield.exe"];

    private static readonly string[] ArknightsEndfieldProfileIds =
    ["arknights-endfield", "arknights_endfield", "endfield"];

    /// <summary>
    /// Matches a bare name or a path, ignoring case.
    /// </summary>
    internal static bool IsArknightsEndfieldProcessName(string? value)
    {
        var name = ProxyProtectedProcessNames.Normalize(value);
        return name is not null && ArknightsEndfieldProcessNames.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    internal static bool IsArknightsEndfieldProfileId(string? value) =>
        value is not null && ArknightsEndfieldProfileIds.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase);

    internal static bool ContainsArknightsEndfieldProcess(IEnumerable<string>? processNames) =>
        processNames?.Any(IsArknightsEndfieldProcessName) == true;
}
