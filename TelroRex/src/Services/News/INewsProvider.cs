using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TelroRex.Services.News;

/// <summary>
/// One source of news items; NewsFeedService runs all of them in parallel.
/// </summary>
internal interface INewsProvider
{
    /// <summary>Name shown in the provider statuses.</summary>
    string Name { get; }

    Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken);
}
