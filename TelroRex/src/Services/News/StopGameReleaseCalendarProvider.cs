using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TelroRex.Services.News;

/// <summary>
/// StopGame.ru release calendar (HTML, one page a month): each game link <c>/game/{slug}</c> with the
/// image, title and release date that follow it up to the next game link. A date given only as a
/// month keeps the month's first day with its text in EventDateText; image paths stay as the page
/// gives them (root-relative paths are resolved by the view).
/// </summary>
internal sealed partial class StopGameReleaseCalendarProvider : INewsProvider
{
    private static readonly string[] MonthsGenitive =
        ["января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря"];
    private static readonly string[] MonthsNominative =
        ["январь", "февраль", "март", "апрель", "май", "июнь", "июль", "август", "сентябрь", "октябрь", "ноябрь", "декабрь"];

    private readonly NewsHttpDownloader _downloader;
    private readonly int _maxItems;
    private readonly int _monthsAhead;

    public StopGameReleaseCalendarProvider(NewsHttpDownloader downloader, int maxItems, int monthsAhead)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _maxItems = Math.Clamp(maxItems, 1, 200);
        _monthsAhead = Math.Clamp(monthsAhead, 1, 12);
    }

    public string Name => "StopGame";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // Midnight UTC today; both bounds are in UTC.
        var today = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        var end = today.AddMonths(_monthsAhead);
        var items = new Dictionary<string, NewsItem>(StringComparer.OrdinalIgnoreCase);

        // One page is read per calendar month, from the current one, while its first day is before
        // end. With monthsAhead 3 that is four pages on the 15th and three on the 1st.
        for (var month = new DateTime(today.Year, today.Month, 1); month < end.UtcDateTime; month = month.AddMonths(1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var uri = new Uri($"https://stopgame.ru/games/calendar?year={month.Year}&month={month.Month}", UriKind.Absolute);
            // A failed download or parse error is not caught, so one month's failure ends the
            // whole fetch. The page is decoded as UTF-8.
            var html = Encoding.UTF8.GetString(await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false));
            // A month-only date sits on the first day, so once that day has passed it falls before
            // today and is dropped. Items dated today pass the range check but are not upcoming,
            // because their midnight is not after now.
            foreach (var item in Parse(html, month))
            {
                // A game listed on several pages keeps its first entry.
                if (item.EventAt >= today && item.EventAt < end)
                    items.TryAdd(item.GameKey!, item with { IsUpcoming = item.EventAt > now });
            }
        }

        // Sorting by date happens before the cap, so the nearest releases are kept.
        return items.Values
            .OrderBy(i => i.EventAt)
            .Take(_maxItems)
            .ToArray();
    }

    private static IEnumerable<NewsItem> Parse(string html, DateTime pageMonth)
    {
        var links = GameLink().Matches(html);
        for (var i = 0; i < links.Count; i++)
        {
            var slug = links[i].Groups["slug"].Value;
            // A block runs from this link to the next one. The last block runs to the end of the
            // page, so any later text can supply its date.
            var blockEnd = i + 1 < links.Count ? links[i + 1].Index : html.Length;
            var block = html[links[i].Index..blockEnd];

            var attrTitle = AltOrTitle().Match(block);
            // The first alt or title attribute in the block wins; otherwise its first non-blank
            // text between tags is used.
            var title = NewsTextSanitizer.NormalizeTitle(attrTitle.Success ? attrTitle.Groups["v"].Value : null)
                        ?? NewsTextSanitizer.NormalizeTitle(FirstText().Match(block).Groups["t"].Value);
            var (date, dateText) = ReadDate(block, pageMonth);
            if (title is null || date is null)
                continue;

            var image = ImageSrc().Match(block);
            Uri? thumb = null;
            // Relative paths are kept as relative URIs, and an unparsable src leaves no thumbnail.
            if (image.Success)
                Uri.TryCreate(WebUtility.HtmlDecode(image.Groups["src"].Value), UriKind.RelativeOrAbsolute, out thumb);

            yield return new NewsItem
            {
                Kind = NewsItemKind.Release,
                Title = title,
                Url = new Uri($"https://stopgame.ru/game/{slug}", UriKind.Absolute),
                Source = "stopgame.ru",
                PublishedAt = DateTimeOffset.UtcNow,
                ReleaseDateUtc = date,
                EventAt = date,
                EventDateText = dateText,
                ThumbnailUrl = thumb,
                StoreDisplay = "StopGame",
                StoreKey = "stopgame",
                GameKey = "stopgame:" + slug,
                CanonicalGameId = "stopgame:" + slug,
            };
        }
    }

    /// <summary>
    /// A machine-readable datetime attribute first, then a Russian "15 марта 2026", then a month
    /// alone ("март 2026"), which is returned with its text.
    /// </summary>
    private static (DateTimeOffset? Date, string? Text) ReadDate(string block, DateTime pageMonth)
    {
        var attr = DateTimeAttribute().Match(block);
        // Only the date part of the attribute is read; any time or offset after it is ignored.
        if (attr.Success && DateTime.TryParseExact(attr.Groups["d"].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var exact))
            return (new DateTimeOffset(exact, TimeSpan.Zero), null);

        var text = NewsTextSanitizer.NormalizeTitle(block)?.ToLowerInvariant() ?? string.Empty;
        var day = DayMonthYear().Match(text);
        if (day.Success)
        {
            var m = Array.IndexOf(MonthsGenitive, day.Groups["m"].Value) + 1;
            // Without a year, the page's year is used.
            var y = day.Groups["y"].Success ? int.Parse(day.Groups["y"].Value, CultureInfo.InvariantCulture) : pageMonth.Year;
            var d = int.Parse(day.Groups["d"].Value, CultureInfo.InvariantCulture);
            // An impossible day, such as 31 in a 30-day month, is not accepted here, and the
            // month-only pattern is tried instead.
            if (m > 0 && d <= DateTime.DaysInMonth(y, m))
                return (new DateTimeOffset(y, m, d, 0, 0, 0, TimeSpan.Zero), null);
        }

        var month = MonthYear().Match(text);
        if (month.Success)
        {
            var m = Array.IndexOf(MonthsNominative, month.Groups["m"].Value) + 1;
            var y = int.Parse(month.Groups["y"].Value, CultureInfo.InvariantCulture);
            if (m > 0)
                return (new DateTimeOffset(y, m, 1, 0, 0, 0, TimeSpan.Zero), month.Value);
        }

        return (null, null);
    }

    /// <summary>
    /// This matches absolute and root-relative links with an optional trailing slash. With
    /// IgnoreCase, slugs may differ only in case, and the result dictionary treats such slugs as
    /// one game.
    /// </summary>
    [GeneratedRegex(@"href=""(?:https://stopgame\.ru)?/game/(?<slug>[a-z0-9_\-]+)/?""", RegexOptions.IgnoreCase)]
    private static partial Regex GameLink();

    [GeneratedRegex(@"(?:alt|title)=""(?<v>[^""]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex AltOrTitle();

    [GeneratedRegex(@">(?<t>[^<>]*[^<>\s][^<>]*)<")]
    private static partial Regex FirstText();

    /// <summary>
    /// This takes the first img tag in the block, using whichever of data-src or src comes first in
    /// it.
    /// </summary>
    [GeneratedRegex(@"<img[^>]+?(?:data-src|src)=""(?<src>[^""]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex ImageSrc();

    [GeneratedRegex(@"datetime=""(?<d>\d{4}-\d{2}-\d{2})")]
    private static partial Regex DateTimeAttribute();

    /// <summary>
    /// The year is optional here, unlike in the month-only pattern.
    /// </summary>
    [GeneratedRegex(@"\b(?<d>\d{1,2})\s+(?<m>января|февраля|марта|апреля|мая|июня|июля|августа|сентября|октября|ноября|декабря)(?:\s+(?<y>\d{4}))?")]
    private static partial Regex DayMonthYear();

    [GeneratedRegex(@"(?<m>январь|февраль|март|апрель|май|июнь|июль|август|сентябрь|октябрь|ноябрь|декабрь)\s+(?<y>\d{4})")]
    private static partial Regex MonthYear();
}
