using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace TelroRex.Services.News;

/// <summary>
/// Downloads each configured feed and parses RSS item or Atom entry elements into news items.
/// </summary>
internal sealed class RssNewsProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    private readonly IReadOnlyList<Uri> _feedUris;
    private readonly int _maxItems;
    private readonly int _maxSummaryChars;

    public RssNewsProvider(
        NewsHttpDownloader downloader,
        IEnumerable<Uri> feedUris,
        int maxItems,
        int maxSummaryChars = 180)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _feedUris = (feedUris ?? throw new ArgumentNullException(nameof(feedUris))).ToArray();
        // Not clamped; zero or negative means no items are parsed or returned.
        _maxItems = maxItems;
        _maxSummaryChars = maxSummaryChars;
    }

    public string Name => "RSS";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        var items = new List<NewsItem>();

        foreach (var feedUri in _feedUris)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var bytes = await _downloader.DownloadBytesAsync(feedUri, cancellationToken).ConfigureAwait(false);
                var parsed = ParseFeed(bytes, feedUri, _maxItems, _maxSummaryChars);
                items.AddRange(parsed);
            }
            catch when (!cancellationToken.IsCancellationRequested)
            {
                // Swallow individual feed failures.
            }
        }

        // Final cap (parser may already cap).
        return items.OrderByDescending(i => i.PublishedAt).Take(_maxItems).ToArray();
    }

    private static IReadOnlyList<NewsItem> ParseFeed(byte[] xmlBytes, Uri feedUri, int maxItems, int maxSummaryChars)
    {
        // Fast-ish: stream with XmlReader. (XDocument.Load is simpler, but this is cheaper on memory/CPU.)
        using var ms = new MemoryStream(xmlBytes);
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        using var reader = XmlReader.Create(ms, settings);

        var list = new List<NewsItem>(capacity: Math.Min(maxItems, 50));

        // Stops as soon as maxItems items are collected, without reading the rest of the document.
        while (reader.Read() && list.Count < maxItems)
        {
            if (reader.NodeType != XmlNodeType.Element)
                continue;

            switch (reader.LocalName)
            {
                case "item":
                case "entry":
                    {
                        // ReadSubtree confines the item reader to this element, so a malformed
                        // item cannot advance the outer reader past its siblings.
                        var item = ReadItem(reader.ReadSubtree(), feedUri, maxSummaryChars);
                        if (item is not null)
                            list.Add(item);
                        break;
                    }
            }
        }

        return list;
    }

    private static NewsItem? ReadItem(XmlReader subtreeReader, Uri feedUri, int maxSummaryChars)
    {
        using var r = subtreeReader;
        r.Read(); // position at first element

        string? title = null;
        string? link = null;
        string? desc = null;
        string? thumb = null;
        DateTimeOffset? pub = null;

        while (r.Read())
        {
            if (r.NodeType != XmlNodeType.Element)
                continue;

            switch (r.LocalName)
            {
                case "title":
                    // First occurrence wins for every field, so later title, link or date elements
                    // in the same item are ignored.
                    title ??= ReadElementTextSafe(r);
                    break;

                case "link":
                    // Atom items with several link elements take the first one, whatever its rel.
                    link ??= ReadLink(r);
                    break;

                case "description":
                case "summary":
                case "content":
                    desc ??= ReadElementTextSafe(r);
                    break;

                // Atom thumbnail
                case "thumbnail":
                    thumb ??= r.GetAttribute("url");
                    break;

                // RSS enclosure (some sites use this for images)
                case "enclosure":
                    if (thumb is null)
                    {
                        var type = r.GetAttribute("type");
                        var url = r.GetAttribute("url");
                        if (!string.IsNullOrWhiteSpace(url) &&
                            (string.IsNullOrWhiteSpace(type) || type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)))
                        {
                            thumb = url;
                        }
                    }
                    break;

                case "pubDate": // RSS 2.0
                case "updated": // Atom
                case "published": // Atom
                    // Parsed with the invariant culture, as feeds write English day and month
                    // names; an unparseable date leaves pub null and the item is stamped with the
                    // fetch time.
                    if (pub is null && DateTimeOffset.TryParse(ReadElementTextSafe(r), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                        pub = dt;
                    break;
            }
        }

        title = NewsTextSanitizer.NormalizeTitle(title);
        if (string.IsNullOrWhiteSpace(title))
            return null;

        if (string.IsNullOrWhiteSpace(link))
            return null;

        if (!Uri.TryCreate(link, UriKind.Absolute, out var linkUri))
            return null;

        // Non-https links drop the whole item, not just the link.
        if (!string.Equals(linkUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return null;

        // If no explicit thumb, try to extract first <img src=""> from description.
        thumb ??= TryExtractFirstImgSrc(desc);

        var summary = NewsTextSanitizer.NormalizeSummary(desc, maxSummaryChars);
        var kind = NewsClassifier.ClassifyFromText(title, summary);

        Uri? thumbUri = null;
        if (!string.IsNullOrWhiteSpace(thumb) &&
            Uri.TryCreate(thumb, UriKind.Absolute, out var tUri) &&
            string.Equals(tUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            thumbUri = tUri;
        }

        return new NewsItem
        {
            Kind = kind,
            Title = title!,
            Summary = summary,
            Url = linkUri,
            Source = feedUri.Host,
            PublishedAt = pub ?? DateTimeOffset.UtcNow,
            ThumbnailUrl = thumbUri,
            StoreDisplay = "RSS",
            StoreKey = "rss:" + feedUri.Host
        };
    }

    /// <summary>
    /// Returns null instead of throwing on mixed or nested content; it leaves the reader on the
    /// element's end, so the caller's next Read lands on the following node even when no
    /// whitespace separates them.
    /// </summary>
    private static string? ReadElementTextSafe(XmlReader reader)
    {
        try
        {
            // Reads current element's text through a subtree reader, whose disposal stops this
            // reader on the end element.
            using var element = reader.ReadSubtree();
            element.Read();
            return element.ReadElementContentAsString();
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadLink(XmlReader reader)
    {
        try
        {
            // Atom: href attribute
            var href = reader.GetAttribute("href");
            if (!string.IsNullOrWhiteSpace(href))
            {
                // If it's an element form, consume to end
                if (!reader.IsEmptyElement)
                    ReadElementTextSafe(reader);

                return href;
            }

            // RSS: text content
            return ReadElementTextSafe(reader);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Takes only the first src= in the text, which may not belong to an img tag; only https
    /// results are returned.
    /// </summary>
    private static string? TryExtractFirstImgSrc(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;

        // Minimal, fast extraction (no HTML parser)
        // Looks for src="https://..." or src='...'
        var idx = html.IndexOf("src=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return null;

        // Skips the four characters of "src=", so "src = ..." with spaces is not recognised.
        idx += 4;
        if (idx >= html.Length)
            return null;

        char quote = html[idx];
        if (quote is not ('"' or '\''))
        {
            // Not quoted, fallback to space-delim
            var end = html.IndexOf(' ', idx);
            if (end < 0) end = html.Length;
            var url = html[idx..end].Trim();
            return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url : null;
        }

        idx++;
        var endQuote = html.IndexOf(quote, idx);
        // An empty quoted value such as src="" gives endQuote equal to idx and returns null.
        if (endQuote <= idx)
            return null;

        var candidate = html[idx..endQuote];
        return candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? candidate : null;
    }
}
