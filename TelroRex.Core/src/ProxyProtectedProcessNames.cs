namespace TelroRex.Core;

/// <summary>
/// Process names that must stay off CA/provider-driven ProcMon filters even while SOCKS is active.
/// </summary>
public static class ProxyProtectedProcessNames
{
    /// <summary>
    /// Matched case-insensitively against bare file names only, so entries must hold no directory
    /// part; a path is reduced by Normalize before lookup.
    /// </summary>
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe",
        "msedge.exe",
        "msedgewebview2.exe",
        "firefox.exe",
        "brave.exe",
        "bravebrowser.exe",
        "opera.exe",
        "opera_gx.exe",
        "vivaldi.exe",
        "browser.exe",
        "browser_assistant.exe",
        "yandexbrowser.exe",
        "qtwebengineprocess.exe",
        "cefviewwing.exe",
        "cefsharp.browsersubprocess.exe",
        "telegram.exe",
        "discord.exe",
        "whatsapp.exe",
        "signal.exe",
        "slack.exe",
        "teams.exe",
        "ms-teams.exe",
        "zoom.exe",
        "skype.exe",
        "viber.exe",
        "element.exe",
        "weixin.exe",
        "weixinext.exe",
        "git.exe",
        "git-lfs.exe",
        "git-upload-pack.exe",
        "git-receive-pack.exe",
        "git-upload-archive.exe",
        "sourcetree.exe",
        "plink.exe",
        "pageant.exe",
        "putty.exe",
        "puttygen.exe",
        "xftp.exe",
        "xshell.exe",
        "wireshark.exe",
        "tshark.exe",
        "dumpcap.exe",
        "sublime_text.exe",
        "subl.exe",
        "code.exe",
        "cursor.exe",
    };

    /// <summary>Returns true when the executable must not receive CA/provider-injected ProcMon filters.</summary>
    public static bool IsProtected(string? processName)
    {
        // Null, blank or directory-only input normalizes to null and is reported as not protected.
        var normalized = Normalize(processName);
        return normalized is not null && Names.Contains(normalized);
    }

    /// <summary>Normalizes a process path or bare executable name to its file name.</summary>
    public static string? Normalize(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return null;

        // Trimming first keeps padded input from yielding a name with stray spaces; a path ending
        // in a separator gives an empty name, which becomes null below.
        var fileName = Path.GetFileName(processName.Trim());
        return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
    }
}
