using TelroRex.Services.News;

namespace TelroRex.ViewModels;

/// <summary>
/// One news card: the item, and the local image file that arrives after the card is shown.
/// </summary>
public sealed class NewsCardVm : ViewModelBase
{
    private string? _thumbnailPath;

    public NewsCardVm(NewsItem item)
    {
        Item = item ?? throw new ArgumentNullException(nameof(item));
    }

    public NewsItem Item { get; }

    /// <summary>
    /// The image address as the provider gave it (possibly relative), empty when there is none.
    /// </summary>
    public string ThumbnailUrl => Item.ThumbnailUrl?.OriginalString ?? string.Empty;

    /// <summary>
    /// Cached image file, set on the UI thread once downloaded.
    /// </summary>
    public string? ThumbnailPath
    {
        get => _thumbnailPath;
        set => Set(ref _thumbnailPath, value);
    }
}
