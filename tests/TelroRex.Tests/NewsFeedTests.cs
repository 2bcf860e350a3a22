using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TelroRex.Services.News;

namespace TelroRex.Tests;

public class NewsFeedTests
{
    private static string Day(int days) => DateTime.UtcNow.Date.AddDays(days).ToString("yyyy-MM-dd");

    private static readonly string BackendJson =
        $$"""[{"name":"Alpha","slug":"alpha","released_on":"{{Day(10)}}"},{"name":"Gamma","slug":"gamma","released_on":"{{Day(5)}}"}]""";

    private static readonly string RawgJson =
        $$"""{"results":[{"name":"Alpha","slug":"alpha","released":"{{Day(10)}}","background_image":"https://media.rawg.io/a.jpg"},{"name":"Beta","slug":"beta","released":"{{Day(20)}}"}]}""";

    [Fact]
    public async Task Refresh_merges_and_ranks_releases_and_writes_the_cache()
    {
        var feed = Build(
            new() { ["EnableRAWG"] = "true", ["RAWGApiKey"] = "k" },
            req => req.RequestUri!.Host == "api.rawg.io" ? Json(RawgJson) : null);

        var snapshot = await feed.RefreshAsync(CancellationToken.None);

        // Alpha comes from both providers and is one card, with the image only RAWG had.
        Assert.Equal(["Gamma", "Alpha", "Beta"], snapshot.Items.Select(i => i.Title));
        Assert.Equal("https://media.rawg.io/a.jpg", snapshot.Items[1].ThumbnailUrl?.ToString());
        Assert.All(snapshot.ProviderStatuses!, s => Assert.Null(s.LastError));

        var cached = await feed.LoadCacheAsync(CancellationToken.None);
        Assert.Equal(snapshot.Items, cached!.Items);
        Assert.False(feed.IsStale(cached));
    }

    [Fact]
    public async Task A_failing_provider_is_reported_and_the_others_items_stay()
    {
        var feed = Build(
            new() { ["EnableEpic"] = "true" },
            req => req.RequestUri!.Host.EndsWith("epicgames.com") ? new HttpResponseMessage(HttpStatusCode.InternalServerError) : null);

        var snapshot = await feed.RefreshAsync(CancellationToken.None);

        Assert.Equal(["Gamma", "Alpha"], snapshot.Items.Select(i => i.Title));
        var statuses = snapshot.ProviderStatuses!;
        Assert.Equal(["BackendReleases", "Epic"], statuses.Select(s => s.ProviderName));
        Assert.Equal(2, statuses[0].ItemsCount);
        Assert.NotNull(statuses[1].LastError);
    }

    /// <summary>
    /// The app's registration with the backend releases on, answered by <paramref name="answer"/>,
    /// else by the backend JSON, 200 to link checks and 404 to the rest.
    /// </summary>
    private static NewsFeedService Build(Dictionary<string, string?> newsFeed, Func<HttpRequestMessage, HttpResponseMessage?> answer)
    {
        var values = new Dictionary<string, string?>
        {
            ["VpnApi:BaseUrl"] = "https://api.test",
            ["NewsFeed:EnableBackendReleases"] = "true",
            ["NewsFeed:ApiHosts:0"] = "rawg.io",
            ["NewsFeed:ApiHosts:1"] = "epicgames.com",
        };
        foreach (var (key, value) in newsFeed)
            values["NewsFeed:" + key] = value;
        var config = new ConfigurationBuilder().AddInMemoryCollection(values).Build();

        var services = new ServiceCollection().AddLogging().AddNewsFeed(config);
        services.AddHttpClient(NewsHttpDownloader.ClientName).ConfigurePrimaryHttpMessageHandler(() => new Answers(req =>
            answer(req)
            ?? (req.Method == HttpMethod.Head ? new HttpResponseMessage(HttpStatusCode.OK)
                : req.RequestUri!.AbsolutePath == "/api/game-releases/upcoming" ? Json(BackendJson)
                : new HttpResponseMessage(HttpStatusCode.NotFound))));
        return services.BuildServiceProvider().GetRequiredService<NewsFeedService>();
    }

    private static HttpResponseMessage Json(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private sealed class Answers(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
