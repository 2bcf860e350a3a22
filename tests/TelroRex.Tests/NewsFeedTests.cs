/*
 * Drives the news feed through the app's own AddNewsFeed registration. The named HTTP client's
 * primary handler is replaced by an in-memory responder, so providers, merging, caching and
 * cancellation run without a network. Each test passes a function that answers chosen requests.
 * Anything it returns null for falls back to the backend release JSON on the upcoming-releases
 * path, 200 for HEAD requests and 404 otherwise. Dates in the canned JSON are computed relative to
 * today in the invariant culture, so ordering and staleness hold on any day. Some tests call
 * GameDataMerger and ReleaseDelayDetector directly with hand-built items.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TelroRex.Services.News;

namespace TelroRex.Tests;

public class NewsFeedTests
{
    /// <summary>
    /// Gives today's UTC date shifted by the given number of days, formatted as yyyy-MM-dd in the
    /// invariant culture. Day(5) is five days ahead under any CurrentCulture.
    /// </summary>
    private static string Day(int days) => DateTime.UtcNow.Date.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The backend lists Alpha 10 days ahead and Gamma 5 days ahead.
    /// </summary>
    private static readonly string BackendJson =
        $$"""[{"name":"Alpha","slug":"alpha","released_on":"{{Day(10)}}"},{"name":"Gamma","slug":"gamma","released_on":"{{Day(5)}}"}]""";

    /// <summary>
    /// RAWG lists Alpha again at 10 days, this time with an image, and Beta at 20 days.
    /// </summary>
    private static readonly string RawgJson =
        $$"""{"results":[{"name":"Alpha","slug":"alpha","released":"{{Day(10)}}","background_image":"https://media.rawg.io/a.jpg"},{"name":"Beta","slug":"beta","released":"{{Day(20)}}"}]}""";

    [Fact]
    public async Task Refresh_merges_and_ranks_releases_and_writes_the_cache()
    {
        // RAWG is enabled with a key and its host gets RawgJson. The backend path is served by the
        // default fallback.
        var feed = Build(
            new() { ["EnableRAWG"] = "true", ["RAWGApiKey"] = "k" },
            req => req.RequestUri!.Host == "api.rawg.io" ? Json(RawgJson) : null);

        var snapshot = await feed.RefreshAsync(CancellationToken.None);

        // Alpha comes from both providers and is one card, with the image only RAWG had.
        Assert.Equal(["Gamma", "Alpha", "Beta"], snapshot.Items.Select(i => i.Title));
        // The order matches ascending release date: Gamma at 5 days, Alpha at 10, Beta at 20.
        // Index 1 is therefore the merged Alpha.
        Assert.Equal("https://media.rawg.io/a.jpg", snapshot.Items[1].ThumbnailUrl?.ToString());
        Assert.All(snapshot.ProviderStatuses!, s => Assert.Null(s.LastError));

        // Reading the cache back gives the same items, which shows that RefreshAsync wrote them.
        var cached = await feed.LoadCacheAsync(CancellationToken.None);
        Assert.Equal(snapshot.Items, cached!.Items);
        // A cache that was just written is not stale.
        Assert.False(feed.IsStale(cached));
    }

    [Fact]
    public async Task A_failing_provider_is_reported_and_the_others_items_stay()
    {
        var feed = Build(
            new() { ["EnableEpic"] = "true" },
            req => req.RequestUri!.Host.EndsWith("epicgames.com") ? new HttpResponseMessage(HttpStatusCode.InternalServerError) : null);

        var snapshot = await feed.RefreshAsync(CancellationToken.None);

        // Only the backend's items remain, still in date order: Gamma at 5 days before Alpha at
        // 10.
        Assert.Equal(["Gamma", "Alpha"], snapshot.Items.Select(i => i.Title));
        var statuses = snapshot.ProviderStatuses!;
        // There is one status per enabled provider, backend first. Epic's failure is recorded in
        // its status instead of being thrown.
        Assert.Equal(["BackendReleases", "Epic"], statuses.Select(s => s.ProviderName));
        Assert.Equal(2, statuses[0].ItemsCount);
        Assert.NotNull(statuses[1].LastError);
    }

    [Fact]
    public void Merged_platforms_keep_names_that_hold_spaces()
    {
        // Two listings of the same title from different stores, each using its own platform
        // separator.
        NewsItem Listing(string store, string platform) =>
            new() { Title = "Alpha", Url = new Uri("https://rawg.io/games/alpha"), Source = store, StoreKey = store, Platform = platform };

        var merged = GameDataMerger.Merge([Listing("rawg", "PC • PlayStation 5 • Xbox Series S/X"), Listing("igdb", "PC, Nintendo Switch")]);

        // The platforms are split on bullets and commas but not on spaces, PC appears once, and
        // the names are sorted and joined with a comma and a space.
        Assert.Equal("Nintendo Switch, PC, PlayStation 5, Xbox Series S/X", merged.Platform);
    }

    [Theory]
    [InlineData(null, 0)] // no date on a listing that is not upcoming says nothing about the release
    [InlineData(true, 1)] // an upcoming game without a date is delayed to TBA, and said so once
    public void A_stored_date_missing_from_later_fetches_gives_at_most_one_delay(bool? upcoming, int delays)
    {
        var item = new NewsItem { Title = "Alpha", Url = new Uri("https://store.steampowered.com/app/1/"), Source = "steam", GameKey = "steam:1", IsUpcoming = upcoming };
        // A release date is stored under the item's GameKey, so the item's missing date differs
        // from what was stored.
        var stored = new Dictionary<string, ReleaseDateEntry> { ["steam:1"] = new() { ReleaseDateString = "2026-05-01" } };

        // The first run returns its delay items together with an updated store. The second run is
        // fed that store to check that a delay is not reported again.
        var (first, snapshot) = ReleaseDelayDetector.Detect([item], stored, DateTimeOffset.UtcNow);
        var (second, _) = ReleaseDelayDetector.Detect([item], snapshot, DateTimeOffset.UtcNow);

        // Counted over both runs: 0 when IsUpcoming is null, 1 when it is true.
        Assert.Equal(delays, first.Concat(second).Count(i => i.Kind == NewsItemKind.Delay));
    }

    [Theory]
    [InlineData("en-US", "")] // child elements with no whitespace between them
    [InlineData("ar-SA", "\n")] // an English date read under a culture whose calendar is not the Gregorian one
    public async Task Rss_items_keep_their_links_and_dates(string culture, string gap)
    {
        // With an empty gap the child elements are packed together. With a newline, whitespace
        // text sits between them.
        var xml = $"<rss><channel><item>{gap}<title>Alpha</title>{gap}<link>https://news.test/a</link>{gap}<pubDate>Mon, 02 Jun 2025 10:00:00 GMT</pubDate>{gap}</item></channel></rss>";
        var rss = Provider("RSS", req => req.RequestUri!.Host == "news.test" ? new(HttpStatusCode.OK) { Content = new StringContent(xml) } : null);
        // The culture set here flows into the fetch and ends with this test.
        CultureInfo.CurrentCulture = new CultureInfo(culture);

        // Assert.Single fails unless exactly one item is parsed from the channel.
        var item = Assert.Single(await rss.FetchAsync(CancellationToken.None));

        Assert.Equal("https://news.test/a", item.Url.ToString());
        // The RFC 822 pubDate must become 10:00 UTC on 2 June 2025 under either culture.
        Assert.Equal(new DateTimeOffset(2025, 6, 2, 10, 0, 0, TimeSpan.Zero), item.PublishedAt);
    }

    [Theory]
    [InlineData("BackendReleases", "?from=")]
    [InlineData("RAWG", "&dates=")]
    public async Task Release_queries_carry_gregorian_dates_under_any_culture(string provider, string key)
    {
        string? query = null;
        // Records the request's query and returns null, so every request falls through to the
        // default responses.
        var fetch = Provider(provider, req =>
        {
            // ??= keeps the first query and ignores any later requests the provider makes.
            query ??= req.RequestUri!.Query;
            return null;
        });
        // Under this culture, the query must still carry the same Gregorian yyyy-MM-dd text that
        // the invariant Day(0) produces.
        CultureInfo.CurrentCulture = new CultureInfo("ar-SA");

        await fetch.FetchAsync(CancellationToken.None);

        // For example, BackendReleases must send ?from= followed by today's date, and RAWG must
        // send &dates= followed by it.
        Assert.Contains(key + Day(0), query);
    }

    [Fact]
    public async Task An_epic_url_slug_with_capitals_past_F_is_a_page_not_a_uuid()
    {
        // The slug has 32 characters, like a UUID without dashes, but it contains letters past F,
        // so it cannot be hexadecimal.
        const string json = """{"data":{"Catalog":{"searchStore":{"elements":[{"title":"Space Quest","urlSlug":"SPACEQUEST2024DELUXE0000ABCDEF12","promotions":{"promotionalOffers":[{"promotionalOffers":[{"endDate":"2030-01-01T00:00:00.000Z"}]}]}}]}}}}""";
        var epic = Provider("Epic", req => req.RequestUri!.Host.EndsWith("epicgames.com") ? Json(json) : null);

        var item = Assert.Single(await epic.FetchAsync(CancellationToken.None));

        // Read as a product slug, it becomes a /p/ page URL on the en-US store.
        Assert.Equal("https://store.epicgames.com/en-US/p/SPACEQUEST2024DELUXE0000ABCDEF12", item.Url.ToString());
    }

    [Fact]
    public async Task Store_names_stay_when_the_catalog_file_cannot_be_written()
    {
        // This is the cheapshark-stores.json path under the user's LocalApplicationData, so the
        // test works on real per-user folders.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroRex", "cache", "cheapshark-stores.json");
        // A directory where the catalog writes its temp file makes the save fail.
        Directory.CreateDirectory(file + ".tmp");
        // Removes any previously saved catalog, so the store name has to come from this download.
        // File.Delete does nothing when the file is absent.
        File.Delete(file);
        try
        {
            var catalog = Services(new(), req => req.RequestUri!.Host == "www.cheapshark.com" ? Json("""[{"storeID":"1","storeName":"Steam"}]""") : null)
                .GetRequiredService<CheapSharkStoreCatalog>();

            // Store ID 1 still resolves to Steam from the download even though saving the catalog
            // fails.
            Assert.Equal("Steam", await catalog.GetStoreNameAsync(1, CancellationToken.None));
        }
        finally
        {
            // Runs in finally, so even a failed assertion leaves no directory behind to block
            // later saves.
            Directory.Delete(file + ".tmp");
        }
    }

    [Theory]
    [InlineData("BackendReleases", "game-releases")]
    [InlineData("RAWG", "api.rawg.io")]
    [InlineData("RSS", "news.test")]
    [InlineData("Steam Specials (4 currencies)", "cc=cn")] // the last region, before the upcoming list
    public async Task A_fetch_the_caller_cancels_during_a_download_ends_cancelled(string provider, string cancelAt)
    {
        using var cts = new CancellationTokenSource();
        // Cancels as soon as the provider requests a URL containing the marker. The responder then
        // returns null, and Answers ends that same request cancelled.
        var fetch = Provider(provider, req =>
        {
            if (req.RequestUri!.ToString().Contains(cancelAt))
                cts.Cancel();
            return null;
        });

        // The cancellation must reach the caller as an OperationCanceledException rather than be
        // recorded like a provider error.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => fetch.FetchAsync(cts.Token));
    }

    /// <summary>
    /// Turns on RSS with one feed, plus Epic, RAWG with a key, Steam and Steam specials, so that
    /// Provider can pick any of them by name.
    /// </summary>
    private static readonly Dictionary<string, string?> ProvidersOn = new()
    {
        ["EnableRss"] = "true", ["RssFeeds:0"] = "https://news.test/feed", ["EnableEpic"] = "true",
        ["EnableRAWG"] = "true", ["RAWGApiKey"] = "k", ["EnableSteam"] = "true", ["EnableSteamSpecials"] = "true",
    };

    /// <summary>
    /// The provider named <paramref name="name"/> as the app registers it, answered as in
    /// <see cref="Services"/>.
    /// </summary>
    private static INewsProvider Provider(string name, Func<HttpRequestMessage, HttpResponseMessage?> answer) =>
        Services(ProvidersOn, answer).GetRequiredService<IEnumerable<INewsProvider>>().Single(p => p.Name == name);

    private static NewsFeedService Build(Dictionary<string, string?> newsFeed, Func<HttpRequestMessage, HttpResponseMessage?> answer) =>
        Services(newsFeed, answer).GetRequiredService<NewsFeedService>();

    /// <summary>
    /// The app's registration with the backend releases on, answered by <paramref name="answer"/>,
    /// else by the backend JSON, 200 to link checks and 404 to the rest.
    /// </summary>
    private static ServiceProvider Services(Dictionary<string, string?> newsFeed, Func<HttpRequestMessage, HttpResponseMessage?> answer)
    {
        // The base configuration: backend releases are always on, and every host the providers
        // call is listed under ApiHosts.
        var values = new Dictionary<string, string?>
        {
            ["VpnApi:BaseUrl"] = "https://api.test",
            ["NewsFeed:EnableBackendReleases"] = "true",
            ["NewsFeed:ApiHosts:0"] = "rawg.io",
            ["NewsFeed:ApiHosts:1"] = "epicgames.com",
            ["NewsFeed:ApiHosts:2"] = "steampowered.com",
            ["NewsFeed:ApiHosts:3"] = "cheapshark.com",
            ["NewsFeed:ApiHosts:4"] = "news.test",
        };
        // The test's values go into the NewsFeed section and overwrite the base values when a key
        // clashes.
        foreach (var (key, value) in newsFeed)
            values["NewsFeed:" + key] = value;
        var config = new ConfigurationBuilder().AddInMemoryCollection(values).Build();

        var services = new ServiceCollection().AddLogging().AddNewsFeed(config);
        // Replaces the named client's primary handler, so requests made through that client reach
        // Answers, with the test's function asked first.
        services.AddHttpClient(NewsHttpDownloader.ClientName).ConfigurePrimaryHttpMessageHandler(() => new Answers(req =>
            answer(req)
            ?? (req.Method == HttpMethod.Head ? new HttpResponseMessage(HttpStatusCode.OK)
                : req.RequestUri!.AbsolutePath == "/api/game-releases/upcoming" ? Json(BackendJson)
                : new HttpResponseMessage(HttpStatusCode.NotFound))));
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// A 200 response with a UTF-8 application/json body.
    /// </summary>
    private static HttpResponseMessage Json(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// A request whose token is cancelled by the time it is answered ends cancelled, as with a real
    /// handler.
    /// </summary>
    private sealed class Answers(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The response is built before the token is checked. An answer function that cancels the
        /// token during the call therefore still has its own request end cancelled.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = answer(request);
            return cancellationToken.IsCancellationRequested
                ? Task.FromCanceled<HttpResponseMessage>(cancellationToken)
                : Task.FromResult(response);
        }
    }
}
