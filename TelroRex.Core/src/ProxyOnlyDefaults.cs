namespace TelroRex.Core;

/// <summary>
/// Domain suffixes sent through the proxy in proxy-only-list mode.
/// </summary>
internal static class ProxyOnlyDefaults
{
    private static readonly string[] YouTubeSuffixes =
    ["youtube.com", "youtu.be", "googlevideo.com", "ytimg.com", "youtube-nocookie.com"];

    private static readonly string[] TwitchSuffixes =
    ["twitch.tv", "ttvnw.net", "jtvnw.net", "twitchcdn.net"];

    /// <summary>
    /// The user's list, or when it is null the embedded default list plus the user-added domains;
    /// YouTube and Twitch are added when their toggles are on. Returns bare suffixes
    /// ("example.com"), deduplicated.
    /// </summary>
    internal static string[] BuildProxyOnlySuffixes(string[]? proxyDomains, bool proxyYouTube, bool proxyTwitch)
    {
        var list = new List<string>(proxyDomains ?? DefaultProxyDomains.Get().Concat(UserAddedProxyDomains.LoadRawLines()));
        if (proxyYouTube)
            list.AddRange(YouTubeSuffixes);
        if (proxyTwitch)
            list.AddRange(TwitchSuffixes);

        return list
            .Select(d => d.Trim().TrimEnd(',').TrimStart('*', '.').TrimEnd('.'))
            .Where(d => d.Length > 0 && !d.StartsWith('#'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
