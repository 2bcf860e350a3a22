/*
 * Turns each configured Steam app id into at most one news card by requesting the store's
 * appdetails JSON, one id at a time and in list order. A positive discount in price_overview gives
 * a Deal card; failing that, a release_date block gives a Release card with a parsed date; failing
 * both, a plain card is built. Failed downloads, missing or unsuccessful entries, blank names and
 * DLC yield no card, so the remaining ids still get processed. The country code and language fixed
 * at construction go into both the API request and the store link.
 */
using System.Globalization;
using System.Text.Json;

namespace TelroRex.Services.News;

/// <summary>
/// Steam <c>appdetails</c>: name/type/DLC, discount (incl. 100% free), or release date when not on sale.
/// </summary>
internal sealed class SteamAppDetailsProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    private readonly IReadOnlyList<uint> _appIds;
    private readonly string _cc;
    private readonly string _lang;

    public SteamAppDetailsProvider(NewsHttpDownloader downloader, IReadOnlyList<uint> appIds, string countryCode, string language)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        // A null list becomes empty, so FetchAsync returns an empty result without making any
        // request.
        _appIds = appIds ?? Array.Empty<uint>();
        // Blank settings fall back to defaults; otherwise values are trimmed before being escaped
        // into every URL.
        _cc = string.IsNullOrWhiteSpace(countryCode) ? "US" : countryCode.Trim();
        _lang = string.IsNullOrWhiteSpace(language) ? "english" : language.Trim();
    }

    public string Name => "Steam Tracked";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        if (_appIds.Count == 0)
        {
            return Array.Empty<NewsItem>();
        }

        var list = new List<NewsItem>();
        foreach (var appId in _appIds)
        {
            // Cancellation is checked before each request; requests run one after another, so
            // total time grows with the number of ids.
            cancellationToken.ThrowIfCancellationRequested();
            var item = await FetchOneAsync(appId, cancellationToken).ConfigureAwait(false);
            if (item != null)
            {
                list.Add(item);
            }
        }
        return list;
    }

    private async Task<NewsItem?> FetchOneAsync(uint appId, CancellationToken cancellationToken)
    {
        var uri = new Uri(
            $"https://store.steampowered.com/api/appdetails?appids={appId}&cc={Uri.EscapeDataString(_cc)}&l={Uri.EscapeDataString(_lang)}",
            UriKind.Absolute);

        byte[] bytes;
        try
        {
            bytes = await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }

        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;
        // The response object is keyed by the app id as a decimal string; invariant culture keeps
        // that key free of culture-specific formatting.
        if (!root.TryGetProperty(appId.ToString(CultureInfo.InvariantCulture), out var wrap))
        {
            return null;
        }

        if (!wrap.TryGetProperty("success", out var okEl) || !okEl.GetBoolean())
        {
            return null;
        }

        if (!wrap.TryGetProperty("data", out var data))
        {
            return null;
        }

        var title = GetString(data, "name");
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        // DLC entries are dropped even when they are discounted.
        if (string.Equals(GetString(data, "type"), "dlc", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var url = new Uri($"https://store.steampowered.com/app/{appId}/?cc={Uri.EscapeDataString(_cc)}&l={Uri.EscapeDataString(_lang)}", UriKind.Absolute);
        Uri? thumb = null;
        var hdr = GetString(data, "header_image");
        // A header image is used only when it is an absolute https URL; anything else leaves the
        // card without a thumbnail.
        if (!string.IsNullOrWhiteSpace(hdr) && Uri.TryCreate(hdr, UriKind.Absolute, out var hu)
            && string.Equals(hu.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            thumb = hu;
        }

        if (data.TryGetProperty("price_overview", out var po))
        {
            // Missing or non-integer fields read as 0, so an entry without discount_percent falls
            // through to the release-date path.
            var discount = GetInt32(po, "discount_percent");
            var finalC = GetInt64(po, "final");
            var initialC = GetInt64(po, "initial");
            if (discount > 0)
            {
                // Cents become major units: final 1999 gives 19.99, and a free (100%) deal with
                // final 0 gives 0, not null.
                decimal? priceMajor = finalC < 0 ? null : finalC / 100m;
                decimal? origMajor = initialC < 0 ? null : initialC / 100m;
                var deal = new NewsItem {
                        Kind = NewsItemKind.Deal,
                        Title = title.Trim(),
                        Summary = $"-{discount}%",
                        Url = url,
                        Source = "store.steampowered.com",
                        PublishedAt = DateTimeOffset.UtcNow,
                        StoreDisplay = "Steam",
                        StoreKey = "steam",
                        GameKey = $"steam:{appId}",
                        SteamAppId = appId,
                        DiscountPercent = discount,
                        SavingsPercent = discount,
                        Price = priceMajor,
                        OriginalPrice = origMajor
                    };
                // Unlike Price, the raw minor values drop zero as well, so a free deal has Price 0
                // but PriceRawMinor null.
                deal.PriceRawMinor = finalC <= 0 ? null : finalC;
                deal.OriginalPriceRawMinor = initialC <= 0 ? null : initialC;
                deal.ThumbnailUrl = thumb;
                return deal;
            }
        }

        if (data.TryGetProperty("release_date", out var rd))
        {
            // Only a JSON literal true counts; a missing flag or a string value means not coming
            // soon.
            var comingSoon = rd.TryGetProperty("coming_soon", out var cs) && cs.ValueKind == JsonValueKind.True;
            var dateStr = GetString(rd, "date");
            var release = TryParseReleaseDate(dateStr);
            return new NewsItem {
                    Kind = NewsItemKind.Release,
                    Title = title.Trim(),
                    Summary = comingSoon ? "Coming soon" : (release.HasValue ? $"Release: {release:yyyy-MM-dd}" : "Release date TBA"),
                    Url = url,
                    Source = "store.steampowered.com",
                    PublishedAt = DateTimeOffset.UtcNow,
                    StoreDisplay = "Steam",
                    StoreKey = "steam",
                    GameKey = $"steam:{appId}",
                    SteamAppId = appId,
                    IsUpcoming = comingSoon || (release.HasValue && release.Value > DateTimeOffset.UtcNow),
                    ReleaseDateUtc = release,
                    ThumbnailUrl = thumb
                };
        }

        // Fallback card when there is neither a positive discount nor a release_date block.
        return new NewsItem {
                Kind = NewsItemKind.Release,
                Title = title.Trim(),
                Summary = "Steam",
                Url = url,
                Source = "store.steampowered.com",
                PublishedAt = DateTimeOffset.UtcNow,
                StoreDisplay = "Steam",
                StoreKey = "steam",
                GameKey = $"steam:{appId}",
                SteamAppId = appId,
                ThumbnailUrl = thumb
            };
    }

    /// <summary>
    /// Returns null for blank text, for "Coming Soon" placeholders and for "TBA"; otherwise parses
    /// with invariant culture. AssumeUniversal plus AdjustToUniversal makes the result's Kind Utc,
    /// which the zero-offset DateTimeOffset constructor requires; without them it could throw.
    /// </summary>
    private static DateTimeOffset? TryParseReleaseDate(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr))
        {
            return null;
        }

        if (dateStr.Contains("Coming Soon", StringComparison.OrdinalIgnoreCase)
            || dateStr.Equals("TBA", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal |
            DateTimeStyles.AdjustToUniversal, out var dt))
        {
            return new DateTimeOffset(dt, TimeSpan.Zero);
        }

        return null;
    }

    /// <summary>
    /// Null when the property is missing or not a JSON string.
    /// </summary>
    private static string? GetString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return p.GetString();
    }

    /// <summary>
    /// Returns 0 when the property is missing, not a number, fractional or outside the Int32 range,
    /// so callers cannot tell 0 from absent.
    /// </summary>
    private static int GetInt32(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number || !p.TryGetInt32(out var v))
        {
            return 0;
        }

        return v;
    }

    /// <summary>
    /// Same 0 fallback as GetInt32, but for the Int64 range.
    /// </summary>
    private static long GetInt64(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number || !p.TryGetInt64(out var v))
        {
            return 0;
        }

        return v;
    }
}
