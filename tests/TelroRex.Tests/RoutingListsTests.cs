/*
 * Checks the static routing lists: suffix matching on wildcard and trailing-dot input, the
 * proxy-only defaults with their YouTube and Twitch switches, and the direct bypass suffixes.
 */
using TelroRex.Core;

namespace TelroRex.Tests;

public class RoutingListsTests
{
    [Fact]
    public void Suffix_lists_match_subdomains_only_and_load_the_embedded_defaults()
    {
        Assert.True(SteamRouting.IsDomain("*.store.steampowered.com."));
        // A shared ending with no dot boundary does not count as a subdomain.
        Assert.False(SteamRouting.IsDomain("notsteampowered.com"));
        Assert.True(BattleNetRouting.IsDomain("eu.battle.net"));

        var defaults = ProxyOnlyDefaults.BuildProxyOnlySuffixes(null, proxyYouTube: true, proxyTwitch: false);
        Assert.Contains("instagram.com", defaults);
        Assert.Contains("youtube.com", defaults);
        Assert.DoesNotContain("twitch.tv", defaults);

        var custom = ProxyOnlyDefaults.BuildProxyOnlySuffixes(["*.Example.org."], proxyYouTube: false, proxyTwitch: true);
        // Custom entries replace the embedded defaults. The wildcard prefix and trailing dot are
        // stripped, the case is kept, and the Twitch suffixes follow.
        Assert.Equal(["Example.org", "twitch.tv", "ttvnw.net", "jtvnw.net", "twitchcdn.net"], custom);

        Assert.Contains(".gosuslugi.ru", ProxyModeDirectBypassDomains.GetSuffixes());
    }
}
