/*
 * Builds host bypass lists from fixed static groups of wildcard and bare host entries, with one
 * public method per routing mode. Each method concatenates shared groups in a fixed order into a
 * new List and returns a fresh array, so callers can edit the result without touching the statics.
 * Entries are never deduplicated, so a host present in two groups appears twice. Boolean toggles
 * decide which video groups are appended, and the game list is filtered through the SteamRouting
 * and BattleNetRouting predicates.
 */
using System.Collections.Generic;
using System.Linq;

namespace TelroRex.Core;

public static class DefaultProxyBypass
{
    /// <summary>
    /// Every public method adds this group first, so these hosts are in the bypass list of every
    /// mode.
    /// </summary>
    private static readonly string[] OwnSiteBypassHosts =
    {
        "*.vpn-service.example", "vpn-service.example"
    };

    /// <summary>
    /// Used only by the three RuSu-named methods; Get and GetProxyAllTunPacBypassHosts leave it
    /// out.
    /// </summary>
    private static readonly string[] RuSuRfBypassHosts =
    {
        "*.ru", "ru",
        "*.su", "su",
        "*.рф", "рф",
        "*.xn--p1ai", "xn--p1ai"
    };

    /// <summary>
    /// Added by every proxy-all method but never by Get.
    /// </summary>
    private static readonly string[] ProxyModeProductBypassHosts =
    {
        "*.coub.com", "coub.com",
        "*.figma.com", "figma.com",
        "*.figmausercontent.com", "figmausercontent.com",
        "*.figma.net", "figma.net",
        "*.bybit.com", "bybit.com",
        "*.ozon.ru", "ozon.ru",
        "*.ozone.ru", "ozone.ru",
        "*.cdn-ozone.ru", "cdn-ozone.ru",
        "*.ozon.com", "ozon.com",
        "*.ozonusercontent.com", "ozonusercontent.com",
        "*.ozonstatic.com", "ozonstatic.com",
        "*.korter.ge", "korter.ge",
        "*.ggsel.com", "ggsel.com",
        "*.ggsel.net", "ggsel.net"
    };

    /// <summary>
    /// The last three entries are exact hosts with no "*." form, so only those names are listed.
    /// </summary>
    private static readonly string[] SpeedtestBypassHosts =
    {
        "*.speedtest.net", "speedtest.net",
        "*.ookla.com", "ookla.com",
        "*.ooklaserver.net", "ooklaserver.net",
        "*.speedtestcustom.com", "speedtestcustom.com",
        "*.webtest.net", "webtest.net",
        "kiirustest.telia.ee",
        "speedtest.stv.ee",
        "nopeus.dna.fi"
    };

    /// <summary>
    /// Appended only by GetProxyAllTunPacBypassHosts. Because "*.hwcdn.net" is also in the game
    /// list, that entry comes back twice from that method.
    /// </summary>
    private static readonly string[] MarathonTunPacBypassHosts =
    {
        "*.bungie.net", "bungie.net",
        "*.bungie.org", "bungie.org",
        "*.bungie.com", "bungie.com",
        "*.bungiestore.com", "bungiestore.com",
        "*.bungie.services", "bungie.services",
        "*.marathonthegame.com", "marathonthegame.com",
        "*.highwiregames.com", "highwiregames.com",
        "*.deadorbit.net", "deadorbit.net",
        "*.gravityshavings.net", "gravityshavings.net",
        "*.cloudflare.net", "cloudflare.net",
        "*.azureedge.net", "azureedge.net",
        "*.hwcdn.net", "hwcdn.net"
    };

    /// <summary>
    /// Reaches the output through both GetGameBypassHosts and BuildStreamingBypassList, whatever
    /// the Twitch toggles are.
    /// </summary>
    private static readonly string[] TwitchChatBypassHosts =
    {
        "*.chat.twitch.tv", "chat.twitch.tv",
        "irc.chat.twitch.tv",
        "*.pubsub-edge.twitch.tv", "pubsub-edge.twitch.tv",
        "*.eventsub.wss.twitch.tv", "eventsub.wss.twitch.tv"
    };

    /// <summary>
    /// Added when YouTube is bypassed: by Get when includeYouTubeInBypass is true, and by the
    /// proxy-all methods when proxyYouTube is false.
    /// </summary>
    private static readonly string[] YouTubeBypassHosts =
    {
        "*.youtube.com", "youtube.com",
        "*.googlevideo.com",
        "*.youtube-nocookie.com"
    };

    private static readonly string[] TwitchVideoBypassHosts =
    {
        "*.twitch.tv", "twitch.tv",
        "*.ttvnw.net", "ttvnw.net",
        "*.jtvnw.net", "jtvnw.net",
        "*.twitchcdn.net", "twitchcdn.net"
    };

    /// <summary>
    /// Has no toggle of its own; it is appended whenever the YouTube or Twitch video group is
    /// appended.
    /// </summary>
    private static readonly string[] VimeoBypassHosts =
    {
        "*.vimeo.com", "vimeo.com"
    };

    /// <summary>
    /// Used only by Get. It overlaps GetGameBypassHosts but lacks entries such as "*.epicgames.dev"
    /// and "*.unrealengine.com", and holds no chat hosts.
    /// </summary>
    private static readonly string[] StreamingBypassCoreHosts =
    {
        "*.steampowered.com", "steampowered.com",
        "*.steamcommunity.com", "steamcommunity.com",
        "*.valvesoftware.com", "valvesoftware.com",
        "*.steamgames.com", "steamgames.com",
        "*.steam-api.com", "steam-api.com",
        "*.steamcontent.com", "steamcontent.com",
        "*.steamstatic.com", "steamstatic.com",
        "*.steamstat.us", "steamstat.us",
        "*.steamserver.net", "steamserver.net",
        "*.epicgames.com", "epicgames.com",
        "*.ea.com", "*.origin.com",
        "*.battle.net", "*.blizzard.com",
        "*.xbox.com", "*.xboxlive.com",
        "*.playstation.com",
        "*.unity3d.com", "*.unity.com",
        "*.riotgames.com", "*.leagueoflegends.com",
        "*.garena.com", "*.nexon.com",
        "*.wargaming.net",
        "*.ubisoft.com", "*.uplay.com",
        "*.eac-cdn.com", "*.eac-cdn.net", "*.battleye.com", "*.easyanticheat.net",
        "*.hwcdn.net",
        "*.gogcdn.com", "*.gog.com",
        "*.cdp.bethesda.net", "*.bethesda.net", "*.zenimax.com",
        "*.activision.com", "*.callofduty.com",
        "*.hypergryph.com", "hypergryph.com",
        "*.ak-sys.net", "ak-sys.net",
        "*.hg-cdn.com", "hg-cdn.com"
    };

    /// <summary>
    /// A true flag here adds its video group to the bypass, the opposite sense of the
    /// proxyYouTube/proxyTwitch flags below. For example, Get(false, true) bypasses Twitch video
    /// and Vimeo but not YouTube.
    /// </summary>
    public static string[] Get(
        bool includeYouTubeInBypass = true,
        bool includeTwitchInBypass = true)
    {
        return BuildStreamingBypassList(
            includeYouTubeInBypass,
            includeTwitchInBypass);
    }

    /// <summary>
    /// Returns the own-site, RuSuRf, product and speedtest groups in that order, with no game or
    /// video groups.
    /// </summary>
    public static string[] GetProxyAllExceptRuSu()
    {
        var list = new List<string>();
        list.AddRange(OwnSiteBypassHosts);
        list.AddRange(RuSuRfBypassHosts);
        list.AddRange(ProxyModeProductBypassHosts);
        list.AddRange(SpeedtestBypassHosts);
        return list.ToArray();
    }

    /// <summary>
    /// Builds the same four groups, in the same order, as GetProxyAllExceptRuSu.
    /// </summary>
    public static string[] GetProxyAllExceptRuSuOnly()
    {
        var list = new List<string>();
        list.AddRange(OwnSiteBypassHosts);
        list.AddRange(RuSuRfBypassHosts);
        list.AddRange(ProxyModeProductBypassHosts);
        list.AddRange(SpeedtestBypassHosts);
        return list.ToArray();
    }

    /// <summary>
    /// Differs from GetProxyAllExceptRuSuWithGames by dropping the RuSuRf group, adding the
    /// Marathon group and honouring proxyBattleNet. With the defaults (true, false, false, false),
    /// the result gains the Twitch video and Vimeo groups but not YouTube.
    /// </summary>
    public static string[] GetProxyAllTunPacBypassHosts(
        bool proxyYouTube = true,
        bool proxyTwitch = false,
        bool proxySteam = false,
        bool proxyBattleNet = false)
    {
        var list = new List<string>();
        list.AddRange(OwnSiteBypassHosts);
        list.AddRange(ProxyModeProductBypassHosts);
        list.AddRange(SpeedtestBypassHosts);
        list.AddRange(MarathonTunPacBypassHosts);
        // Each Where keeps every host while its flag is false. When proxySteam is true, hosts for
        // which SteamRouting.IsDomain returns true are left out of the bypass, and proxyBattleNet
        // works the same way.
        list.AddRange(GetGameBypassHosts()
            .Where(host => !proxySteam || !SteamRouting.IsDomain(host))
            .Where(host => !proxyBattleNet || !BattleNetRouting.IsDomain(host)));

        if (!proxyYouTube)
            list.AddRange(YouTubeBypassHosts);
        if (!proxyTwitch)
            list.AddRange(TwitchVideoBypassHosts);
        // Vimeo is bypassed if either video service is; only proxyYouTube and proxyTwitch both
        // true leave it out.
        if (!proxyYouTube || !proxyTwitch)
            list.AddRange(VimeoBypassHosts);

        return list.ToArray();
    }

    /// <summary>
    /// Keeps the RuSuRf group and filters only Steam hosts. The defaults (true, false, false) add
    /// the Twitch video and Vimeo groups but not YouTube.
    /// </summary>
    public static string[] GetProxyAllExceptRuSuWithGames(
        bool proxyYouTube = true,
        bool proxyTwitch = false,
        bool proxySteam = false)
    {
        var list = new List<string>();
        list.AddRange(OwnSiteBypassHosts);
        list.AddRange(RuSuRfBypassHosts);
        list.AddRange(ProxyModeProductBypassHosts);
        list.AddRange(SpeedtestBypassHosts);
        list.AddRange(GetGameBypassHosts()
            .Where(host => !proxySteam || !SteamRouting.IsDomain(host)));

        if (!proxyYouTube)
            list.AddRange(YouTubeBypassHosts);
        if (!proxyTwitch)
            list.AddRange(TwitchVideoBypassHosts);
        if (!proxyYouTube || !proxyTwitch)
            list.AddRange(VimeoBypassHosts);
        return list.ToArray();
    }

    /// <summary>
    /// Returns a new array on each call, with the Twitch chat group appended after the inline game
    /// hosts.
    /// </summary>
    private static string[] GetGameBypassHosts()
    {
        var hosts = new List<string>
        {
            // Steam
            "*.steampowered.com", "steampowered.com",
            "*.steamcommunity.com", "steamcommunity.com",
            "*.valvesoftware.com", "valvesoftware.com",
            "*.steamgames.com", "steamgames.com",
            "*.steam-api.com", "steam-api.com",
            "*.steamcontent.com", "steamcontent.com",
            "*.steamstatic.com", "steamstatic.com",
            "*.steamstat.us", "steamstat.us",
            "*.steamserver.net", "steamserver.net",
            // Epic Games Store / Fortnite
            "*.epicgames.com", "epicgames.com",
            "*.epicgames.dev", "epicgames.dev",
            "*.epicgamescdn.com", "epicgamescdn.com",
            "*.epicgameslauncher.com", "epicgameslauncher.com",
            "*.epicgames-download1.akamaized.net", "epicgames-download1.akamaized.net",
            "*.unrealengine.com", "unrealengine.com",
            // EA / Origin
            "*.ea.com", "*.origin.com",
            // Blizzard
            "*.battle.net", "*.blizzard.com",
            // Microsoft / Xbox / PlayStation
            "*.xbox.com", "*.xboxlive.com",
            "*.playstation.com",
            // Unity
            "*.unity3d.com", "*.unity.com",
            // Riot Games
            "*.riotgames.com", "*.leagueoflegends.com",
            // Other game publishers and launchers
            "*.garena.com", "*.nexon.com", "*.wargaming.net",
            "*.ubisoft.com", "*.uplay.com",
            "*.eac-cdn.com", "*.eac-cdn.net", "*.battleye.com", "*.easyanticheat.net",
            "*.hwcdn.net", "*.gogcdn.com", "*.gog.com",
            "*.cdp.bethesda.net", "*.bethesda.net", "*.zenimax.com",
            "*.activision.com", "*.callofduty.com",
            "*.hypergryph.com", "hypergryph.com",
            "*.ak-sys.net", "ak-sys.net",
            "*.hg-cdn.com", "hg-cdn.com"
        };

        // Only the Twitch chat hosts; the video hosts follow the Twitch toggle.
        hosts.AddRange(TwitchChatBypassHosts);

        return hosts.ToArray();
    }

    /// <summary>
    /// Order is own-site, streaming core, chat, then the optional video groups. With both flags
    /// false, only the first three groups are returned.
    /// </summary>
    private static string[] BuildStreamingBypassList(
        bool includeYouTubeInBypass,
        bool includeTwitchInBypass)
    {
        var list = new List<string>();
        list.AddRange(OwnSiteBypassHosts);
        list.AddRange(StreamingBypassCoreHosts);
        list.AddRange(TwitchChatBypassHosts);

        if (includeYouTubeInBypass)
            list.AddRange(YouTubeBypassHosts);

        if (includeTwitchInBypass)
            list.AddRange(TwitchVideoBypassHosts);

        if (includeYouTubeInBypass || includeTwitchInBypass)
            list.AddRange(VimeoBypassHosts);
        return list.ToArray();
    }
}
