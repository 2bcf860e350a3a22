/*
 * Turns a path string into an image for binding, sized by the converter parameter (default 44).
 * Application pack URIs under the games icon folder and image files are decoded as bitmaps; other
 * existing files get their associated icon, falling back to a shell extractor. Successful results
 * are frozen and cached per path and size; a blank path, missing file or failed load returns a
 * shared grey fallback drawing, which is not cached.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelroRex.Converters;

[ValueConversion(typeof(string), typeof(ImageSource))]
public sealed class ExeIconConverter : IValueConverter
{
    /// <summary>
    /// Keyed by path and size, case-insensitively, so C:\Game.exe and c:\game.exe at size 44 share
    /// an entry. Only successful loads are added, so failures are retried next time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> IconCache = new(StringComparer.OrdinalIgnoreCase);

    private static ImageSource DefaultApplicationIcon { get; } = CreateDefaultApplicationIcon();

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var path = value?.ToString();
        if (string.IsNullOrWhiteSpace(path)) return DefaultApplicationIcon;
        var size = ParseSize(parameter, culture);
        var cacheKey = $"{path}|{size}";
        if (IconCache.TryGetValue(cacheKey, out var cachedIcon)) return cachedIcon;

        // Pack resources are not on disk, so this prefix skips the File.Exists check and goes
        // straight to bitmap decoding.
        if (path.StartsWith("pack://application:,,,/TelroRex;component/Assets/icons/games/", StringComparison.Ordinal))
        {
            var packIcon = LoadRasterImage(path, size);
            if (packIcon is not null) IconCache[cacheKey] = packIcon;
            return packIcon ?? DefaultApplicationIcon;
        }

        if (!File.Exists(path)) return DefaultApplicationIcon;

        var image = LoadImage(path, size);
        if (image is not null) IconCache[cacheKey] = image;
        return image ?? DefaultApplicationIcon;
    }

    private static ImageSource CreateDefaultApplicationIcon()
    {
        DrawingImage image = new(new GeometryDrawing(
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xA6, 0xA8, 0xB0)),
            null,
            Geometry.Parse("M 5,6 L 19,6 C 23,6 26,9 27,13 L 29,23 C 30,28 26,30 23,27 L 19,23 L 5,23 L 1,27 C -2,30 -6,28 -5,23 L -3,13 C -2,9 1,6 5,6 Z M 5,11 L 5,14 L 2,14 L 2,17 L 5,17 L 5,20 L 8,20 L 8,17 L 11,17 L 11,14 L 8,14 L 8,11 Z M 18,11 A 2,2 0 1 0 18,15 A 2,2 0 1 0 18,11 Z M 23,16 A 2,2 0 1 0 23,20 A 2,2 0 1 0 23,16 Z")));
        // Frozen so the one shared instance can be used from any thread and by every binding.
        image.Freeze();
        return image;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture) => throw new NotSupportedException();

    /// <summary>
    /// Accepts a positive int or a string parsed with the binding culture; anything else, including
    /// 0, negatives and null, gives 44, e.g. "32" gives 32 and "-5" gives 44.
    /// </summary>
    private static int ParseSize(object parameter, CultureInfo culture)
    {
        if (parameter is int size && size > 0) return size;
        return parameter is string text && int.TryParse(text, NumberStyles.Integer, culture, out var parsed) && parsed > 0
            ? parsed
            : 44;
    }

    private static ImageSource? LoadImage(string path, int size)
    {
        // The extension alone decides the route, so an image file with a non-image extension goes
        // to icon extraction.
        return IsRasterImageExtension(Path.GetExtension(path))
            ? LoadRasterImage(path, size)
            : LoadExecutableIcon(path, size);
    }

    private static bool IsRasterImageExtension(string extension) =>
        extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".webp", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".ico", StringComparison.OrdinalIgnoreCase);

    private static ImageSource? LoadRasterImage(string path, int size)
    {
        try
        {
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the file is not kept open
            // afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path, UriKind.Absolute);
            // Decoding at the target width saves memory; height follows the image's aspect ratio
            // since DecodePixelHeight is left unset.
            image.DecodePixelWidth = size;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    private static ImageSource? LoadExecutableIcon(string path, int size)
    {
        try
        {
            // Returns the icon Windows associates with the file; a null result or exception falls
            // through to the shell extractor.
            using var icon = Icon.ExtractAssociatedIcon(path);
            if (icon is not null)
            {
                var source = Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(size, size));
                source.Freeze();
                return source;
            }
        }
        catch
        {
            // Fall back to the shell icon extractor below.
        }

        return TryExtractShellIcon(path, size, out var image) ? image : null;
    }

    private static bool TryExtractShellIcon(string path, int size, out ImageSource? image)
    {
        image = null;
        var icons = new IntPtr[1];
        var ids = new uint[1];
        // Asks for one icon, index 0, at the requested size; a count of 0 or a null handle means
        // the file had none to give.
        var extracted = NativeMethods.PrivateExtractIcons(path, 0, size, size, icons, ids, 1, 0);
        if (extracted == 0 || icons[0] == IntPtr.Zero) return false;

        try
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(
                icons[0],
                Int32Rect.Empty,
                BitmapSizeOptions.FromWidthAndHeight(size, size));
            source.Freeze();
            image = source;
            return true;
        }
        finally
        {
            // The handle comes from native code, so it is released here even if the conversion
            // throws.
            NativeMethods.DestroyIcon(icons[0]);
        }
    }

    private static class NativeMethods
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern uint PrivateExtractIcons(
            string fileName,
            int iconIndex,
            int iconWidth,
            int iconHeight,
            IntPtr[] icons,
            uint[] iconIds,
            uint iconCount,
            uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);
    }
}
