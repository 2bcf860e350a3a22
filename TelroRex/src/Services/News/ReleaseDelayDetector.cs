/*
 * Compares each item's release date with the snapshot entry under its GameKey. It emits a Delay
 * item when a known date moves later or becomes TBA, and a "Release date announced" item when a
 * game gets a real date with none known before. It returns only these derived items, together with
 * a snapshot that holds every key seen now plus all earlier keys, so passing that snapshot back as
 * previous on the next call continues the comparison. Items without a GameKey are ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelroRex.Services.News;

public static class ReleaseDelayDetector
{
    public static (IReadOnlyList<NewsItem> Items, IReadOnlyDictionary<string, ReleaseDateEntry> NewSnapshot) Detect(
        IReadOnlyList<NewsItem> items,
        IReadOnlyDictionary<string, ReleaseDateEntry> previous,
        DateTimeOffset fetchedAt)
    {
        var outItems = new List<NewsItem>();
        // Keys are matched case-insensitively here, so two items differing only in key case share
        // one entry and the later one wins.
        var updatedSnapshot = new Dictionary<string, ReleaseDateEntry>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.GameKey))
                continue;

            // Dates are compared at day precision, so a change of time within the same day is not
            // reported as a delay.
            var relDateStr = item.ReleaseDateUtc?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(relDateStr))
            {
                // An undated upcoming game counts as "TBA"; an undated game that is not upcoming
                // leaves the string null.
                if (item.IsUpcoming == true)
                    relDateStr = "TBA";
            }

            previous.TryGetValue(item.GameKey, out var prevEntry);
            var prevDateStr = prevEntry?.ReleaseDateString;

            var newEntry = new ReleaseDateEntry
            {
                ReleaseDateString = relDateStr ?? prevDateStr,
                LastSeenUtc = fetchedAt
            };
            updatedSnapshot[item.GameKey] = newEntry;

            // Only a real previous date can produce a delay. An absent or "TBA" previous entry
            // falls to the announcement branch instead.
            if (!string.IsNullOrWhiteSpace(prevDateStr) && prevDateStr != "TBA")
            {
                // A known date turning TBA is reported as a delay; its summary reads "Was <old
                // date>, now TBA/Coming Soon".
                if (relDateStr == "TBA")
                {
                    // Date set to TBA
                    var delayItem = new NewsItem
                    {
                        Kind = NewsItemKind.Delay,
                        Title = item.Title + " — Delayed",
                        Summary = $"Was {prevDateStr}, now TBA/Coming Soon",
                        Url = item.Url,
                        Source = item.Source,
                        PublishedAt = fetchedAt,
                        StoreDisplay = item.StoreDisplay,
                        StoreKey = item.StoreKey,
                        GameKey = item.GameKey,
                        ThumbnailUrl = item.ThumbnailUrl
                    };
                    outItems.Add(delayItem);
                }
                else
                {
                    // Compare dates
                    if (DateTime.TryParse(prevDateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var prevDt) &&
                        DateTime.TryParse(relDateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var newDt))
                    {
                        // A later date yields "old → new", for example a move from the 14th to the
                        // 21st of a month. An earlier or equal date emits nothing, and a null new
                        // string fails to parse and emits nothing as well.
                        if (newDt > prevDt)
                        {
                            // Delayed
                            var delayItem = new NewsItem
                            {
                                Kind = NewsItemKind.Delay,
                                Title = item.Title + " — Delayed",
                                Summary = $"{prevDateStr} → {relDateStr}",
                                Url = item.Url,
                                Source = item.Source,
                                PublishedAt = fetchedAt,
                                StoreDisplay = item.StoreDisplay,
                                StoreKey = item.StoreKey,
                                GameKey = item.GameKey,
                                ReleaseDateUtc = item.ReleaseDateUtc,
                                ThumbnailUrl = item.ThumbnailUrl
                            };
                            outItems.Add(delayItem);
                        }
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(relDateStr) && relDateStr != "TBA")
            {
                // Release date announced
                var announceItem = new NewsItem
                {
                    Kind = NewsItemKind.Release,
                    Title = item.Title + " — Release date announced",
                    Summary = "Release: " + relDateStr,
                    Url = item.Url,
                    Source = item.Source,
                    PublishedAt = fetchedAt,
                    StoreDisplay = item.StoreDisplay,
                    StoreKey = item.StoreKey,
                    GameKey = item.GameKey,
                    ReleaseDateUtc = item.ReleaseDateUtc,
                    IsUpcoming = item.IsUpcoming,
                    ThumbnailUrl = item.ThumbnailUrl
                };
                // With an empty snapshot, such as on a first run, every dated item takes this
                // branch and is announced.
                outItems.Add(announceItem);
            }
        }

        // Carry over previous entries that weren't in this batch (don't wipe out snapshot for items not in current fetch)
        foreach (var kv in previous)
        {
            // Games missing from this batch keep their old entry and LastSeenUtc, so entries are
            // never dropped here.
            if (!updatedSnapshot.ContainsKey(kv.Key))
            {
                updatedSnapshot[kv.Key] = kv.Value;
            }
        }

        return (outItems, updatedSnapshot);
    }
}
