/*
 * Reads and writes the current user's Internet Settings proxy values, then notifies WinINet so
 * running programs reload them. Every setter goes through Write, which sets all four values at
 * once, so each call replaces the previous configuration. The PAC modes first write a
 * FindProxyForURL script under local app data and point AutoConfigURL at its file URI.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;

namespace TelroRex.Core.Infrastructure.Windows;

/// <summary>
/// The current user's system proxy: Internet Settings in the registry, then a WinINet refresh so
/// running programs see the change.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsSystemProxy
{
    private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    /// <summary>
    /// The PAC file the proxy-mode AutoConfigURL points at.
    /// </summary>
    private static readonly string PacFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroRex", "proxy.pac");

    public static ProxyState CaptureCurrentState()
    {
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsKey);
        // A missing key yields a disabled state with null values; ProxyEnable counts as on only
        // when it is stored as a nonzero integer.
        return new ProxyState
        {
            Enabled = key?.GetValue("ProxyEnable") is int enabled && enabled != 0,
            Server = key?.GetValue("ProxyServer") as string,
            Override = key?.GetValue("ProxyOverride") as string,
            AutoConfigUrl = key?.GetValue("AutoConfigURL") as string,
        };
    }

    public static void RestoreState(ProxyState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        Write(state.Enabled, state.Server, state.Override, state.AutoConfigUrl);
    }

    /// <summary>
    /// Manual proxy for everything except the bypass hosts.
    /// </summary>
    public static void SetProxy(string host, int port, string[] bypass) =>
        Write(true, $"{host}:{port}", BuildOverride(bypass), null);

    /// <summary>
    /// PAC only: hosts under the suffixes go through the proxy, the rest go direct.
    /// </summary>
    public static void SetProxyWithPac(string host, int port, string[] proxiedSuffixes)
    {
        // Leading dots and asterisks are stripped, and each suffix matches the bare host or any
        // subdomain, e.g. "*.example.com" gives host == "example.com" || dnsDomainIs(host,
        // ".example.com"); an empty list yields false, sending everything direct.
        var matches = string.Join(" || ", proxiedSuffixes.Select(s => s.TrimStart('.', '*'))
            .Select(s => $"host == \"{s}\" || dnsDomainIs(host, \".{s}\")"));
        WritePac($"if ({(matches.Length == 0 ? "false" : matches)}) return \"PROXY {host}:{port}\"; return \"DIRECT\";");
        // The manual proxy is turned off, so only the PAC file decides the route.
        Write(false, null, null, new Uri(PacFilePath).AbsoluteUri);
    }

    /// <summary>
    /// PAC plus the same manual proxy, both sending the bypass hosts direct.
    /// </summary>
    public static void SetProxyWithPacBypass(string host, int port, string[] bypass)
    {
        var matches = string.Join(" || ", bypass.Select(b => $"shExpMatch(host, \"{b}\")"));
        // Plain host names (no dots) and any host matching a bypass wildcard go direct; all other
        // hosts go to the proxy.
        WritePac($"if (isPlainHostName(host){(matches.Length == 0 ? "" : " || " + matches)}) return \"DIRECT\"; return \"PROXY {host}:{port}\";");
        Write(true, $"{host}:{port}", BuildOverride(bypass), new Uri(PacFilePath).AbsoluteUri);
    }

    public static void ClearProxy() => Write(false, null, null, null);

    /// <summary>
    /// "&lt;local&gt;" is always appended, so hosts without dots skip the proxy, e.g. ["*.lan"]
    /// becomes "*.lan;&lt;local&gt;".
    /// </summary>
    private static string BuildOverride(string[] bypass) => string.Join(';', bypass.Append("<local>"));

    private static void WritePac(string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PacFilePath)!);
        File.WriteAllText(PacFilePath, $"function FindProxyForURL(url, host) {{ {body} }}\n", Encoding.ASCII);
    }

    private static void Write(bool enabled, string? server, string? proxyOverride, string? autoConfigUrl)
    {
        // CreateSubKey opens the key or creates it when absent, so writing works even without an
        // existing key.
        using (var key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey, writable: true))
        {
            key.SetValue("ProxyEnable", enabled ? 1 : 0, RegistryValueKind.DWord);
            SetOrDelete(key, "ProxyServer", server);
            SetOrDelete(key, "ProxyOverride", proxyOverride);
            SetOrDelete(key, "AutoConfigURL", autoConfigUrl);
        }

        // Running programs do not reread the registry by themselves; the settings-changed notice
        // followed by the refresh makes WinINet reload it.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }

    private static void SetOrDelete(RegistryKey key, string name, string? value)
    {
        // Null removes the value instead of writing an empty string, so a restored state without a
        // server leaves none behind.
        if (value is null)
            key.DeleteValue(name, throwOnMissingValue: false);
        else
            key.SetValue(name, value, RegistryValueKind.String);
    }

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
}
