/*
 * Builds a display row for one device from a UserDeviceDto, and fixes every display string when
 * Create runs. Create first normalizes the device class. That one lowercase key then picks the
 * fallback name, the fallback OS label, the icon path and the badge color, so all four always
 * agree. The last-seen text is parsed once into a UTC value, which feeds both the short meta line
 * and the full timestamp. CanDisconnect and SessionSummary are recomputed on every read from
 * IsCurrentDevice and a session count that Create clamps to at least one.
 */
using TelroRex.Core.Application.DTOs;

namespace TelroRex.ViewModels.Settings;

/// <summary>
/// All public properties are init-only, so a row never changes after it is built, and new device
/// data needs a new instance from Create.
/// </summary>
public sealed class ConnectedDeviceItemViewModel : ViewModelBase
{
    public required string DeviceId { get; init; }

    public required string DisplayName { get; init; }

    public required string DeviceClass { get; init; }

    public required string SecondaryLine { get; init; }

    public required string MetaLine { get; init; }

    /// <summary>
    /// Holds the full local date and time, or the unknown-value string when no timestamp could be
    /// parsed; MetaLine carries the shorter form of the same moment.
    /// </summary>
    public required string LastSeenDisplay { get; init; }

    /// <summary>
    /// Holds a vector path string chosen by BuildPlatformIconPath from the normalized device class.
    /// </summary>
    public required string PlatformIconPath { get; init; }

    /// <summary>
    /// Holds a hex color string rather than a brush object.
    /// </summary>
    public required string PlatformBadgeBrush { get; init; }

    public required bool IsCurrentDevice { get; init; }

    /// <summary>
    /// Through Create this is never below 1, because the DTO value is clamped there; an object
    /// initializer used elsewhere is not clamped.
    /// </summary>
    public required int ActiveSessionCount { get; init; }

    /// <summary>
    /// The current device can only be disconnected when it has another session. For example,
    /// current with 1 session gives false, current with 2 gives true, and any other device gives
    /// true.
    /// </summary>
    public bool CanDisconnect => !IsCurrentDevice || ActiveSessionCount > 1;

    public string SessionSummary
    {
        get
        {
            if (IsCurrentDevice)
            {
                // The current device always gets a summary: the plain current-session text for one
                // session, or that text joined with the formatted count.
                var currentSummary = GetString("Settings.ActiveSessionsCurrent");
                // Example: current device with 3 sessions yields the current text, a bullet, then
                // the count-format string filled with 3.
                return ActiveSessionCount <= 1
                    ? currentSummary
                    : $"{currentSummary} • {string.Format(System.Globalization.CultureInfo.CurrentCulture, GetString("Settings.ActiveSessionsCount"), ActiveSessionCount)}";
            }

            // A non-current device with a single session gets an empty summary, which makes
            // HasSessionSummary false.
            return ActiveSessionCount > 1
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, GetString("Settings.ActiveSessionsCount"), ActiveSessionCount)
                : string.Empty;
        }
    }

    /// <summary>
    /// Rebuilds SessionSummary on each read, including its GetString calls. Given the clamp in
    /// Create, it is false only for a non-current device with one session.
    /// </summary>
    public bool HasSessionSummary => !string.IsNullOrWhiteSpace(SessionSummary);

    /// <summary>
    /// Null when the DTO value was missing or unparseable; otherwise a UTC value with zero offset,
    /// because ParseTimestamp adjusts to universal.
    /// </summary>
    public DateTimeOffset? LastSeenUtc { get; init; }

    public static ConnectedDeviceItemViewModel Create(UserDeviceDto device)
    {
        // Normalization must come first, since every helper switch below matches only lowercase
        // keys and sends anything else to its default arm.
        var deviceClass = NormalizeDeviceClass(device.DeviceClass);
        // Parsed once so MetaLine, LastSeenDisplay and LastSeenUtc all come from the same value.
        var parsedLastSeen = ParseTimestamp(device.LastSeenAt);
        // A reported count of 0 or -2 becomes 1, so every built row claims at least one active
        // session.
        var activeSessionCount = Math.Max(1, device.ActiveSessionCount);

        return new ConnectedDeviceItemViewModel
        {
            DeviceId = device.DeviceId,
            DisplayName = string.IsNullOrWhiteSpace(device.DeviceName)
                ? BuildFallbackName(deviceClass)
                : device.DeviceName,
            DeviceClass = deviceClass,
            SecondaryLine = string.IsNullOrWhiteSpace(device.OsName)
                ? BuildFallbackOs(deviceClass)
                : device.OsName,
            MetaLine = BuildMetaLine(device.LocationLabel, parsedLastSeen),
            LastSeenDisplay = FormatTimestamp(parsedLastSeen),
            PlatformIconPath = BuildPlatformIconPath(deviceClass),
            PlatformBadgeBrush = BuildPlatformBadgeBrush(deviceClass),
            IsCurrentDevice = device.IsCurrentDevice,
            ActiveSessionCount = activeSessionCount,
            LastSeenUtc = parsedLastSeen
        };
    }

    /// <summary>
    /// Example: " Windows " becomes "windows", while null, empty or all-whitespace input becomes
    /// "unknown", which each switch handles in its default arm.
    /// </summary>
    private static string NormalizeDeviceClass(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return string.IsNullOrWhiteSpace(normalized) ? "unknown" : normalized;
    }

    /// <summary>
    /// Used only when DeviceName is null or blank; a class not listed here, including "unknown",
    /// falls to the default key.
    /// </summary>
    private static string BuildFallbackName(string deviceClass)
        => deviceClass switch
        {
            "windows" => GetString("Settings.DeviceNameWindows"),
            "macos" => GetString("Settings.DeviceNameMac"),
            "linux" => GetString("Settings.DeviceNameLinux"),
            "android" => GetString("Settings.DeviceNameAndroid"),
            "ios" => GetString("Settings.DeviceNameIos"),
            "web" => GetString("Settings.DeviceNameWeb"),
            "tv" => GetString("Settings.DeviceNameTv"),
            "automotive" => GetString("Settings.DeviceNameAutomotive"),
            _ => GetString("Settings.DeviceNameDefault")
        };

    /// <summary>
    /// Returns fixed platform labels directly; only a class not listed here goes through GetString.
    /// </summary>
    private static string BuildFallbackOs(string deviceClass)
        => deviceClass switch
        {
            "windows" => "Windows",
            "macos" => "macOS",
            "linux" => "Linux",
            "android" => "Android",
            "ios" => "iOS",
            "web" => "Web",
            "tv" => "TV",
            "automotive" => "Automotive",
            _ => GetString("Settings.DeviceOsUnknown")
        };

    /// <summary>
    /// The default arm returns the same path string as "web", so an unknown class shares that icon.
    /// </summary>
    private static string BuildPlatformIconPath(string deviceClass)
        => deviceClass switch
        {
            "windows" => "M29.3779 5.29156V29.7845C29.3779 30.0743 29.6127 30.3091 29.9025 30.3091H63.4681C63.7579 30.3091 63.9927 30.0743 63.9927 29.7845V0.407628C63.9927 0.255287 63.9266 0.110501 63.8114 0.0108284C63.6964 -0.0888438 63.5439 -0.133329 63.3926 -0.111506L29.827 4.77243C29.5691 4.80999 29.3779 5.03116 29.3779 5.29156Z M25.7063 58.6262C25.8324 58.6262 25.9552 58.5809 26.0513 58.497C26.1655 58.3973 26.2309 58.2531 26.2309 58.1016V33.9814C26.2309 33.6916 25.9961 33.4568 25.7063 33.4568H0.545098C0.405977 33.4568 0.272521 33.512 0.174108 33.6104C0.0756947 33.7088 0.0205078 33.8423 0.0205078 33.9814L0.0217668 54.6534C0.0217668 54.9157 0.215446 55.1375 0.475013 55.1731L25.635 58.6216C25.6587 58.6245 25.6826 58.6262 25.7063 58.6262Z M0.548439 30.309H25.7061C25.9959 30.309 26.2307 30.0742 26.2307 29.7844V5.90127C26.2307 5.74976 26.1652 5.60582 26.0513 5.50614C25.9374 5.40647 25.7867 5.36073 25.6356 5.3815L0.455062 8.80099C0.194655 8.83645 0.000766897 9.05867 0.000976733 9.32138L0.0238489 29.7848C0.0242685 30.0744 0.259075 30.309 0.548439 30.309Z M63.4681 63.883C63.5938 63.883 63.7161 63.8379 63.8122 63.7544C63.9268 63.6547 63.9927 63.5104 63.9927 63.3584L64.0011 33.9814C64.0011 33.8423 63.9459 33.7088 63.8475 33.6104C63.7491 33.512 63.6156 33.4568 63.4765 33.4568H29.9025C29.6127 33.4568 29.3779 33.6916 29.3779 33.9814V58.6363C29.3779 58.8977 29.5706 59.1193 29.8293 59.1558L63.3949 63.878C63.4194 63.8813 63.4438 63.883 63.4681 63.883Z",
            "android" => "M38.7376 64C40.8775 64 42.7436 62.1339 42.7436 59.994V50.6384H45.4185C47.0236 50.6384 48.0933 49.5682 48.0933 47.9635V21.2423H16.0205V47.9637C16.0205 49.5686 17.0904 50.6386 18.6954 50.6386H21.3704V59.9943C21.3704 62.1341 23.2361 64.0002 25.3764 64.0002C27.5161 64.0002 29.382 62.1341 29.382 59.9943V50.6386H34.7319V59.9943C34.7317 62.1339 36.5978 64 38.7376 64Z M54.7745 47.9637C56.9144 47.9637 58.7801 46.0978 58.7801 43.9577V25.2466C58.7801 23.118 56.9144 21.2423 54.7745 21.2423C52.6344 21.2423 50.7686 23.118 50.7686 25.2466V43.9577C50.7686 46.0976 52.6342 47.9637 54.7745 47.9637Z M9.33954 47.9637C11.4796 47.9637 13.3455 46.0978 13.3455 43.9577V25.2466C13.3455 23.118 11.4798 21.2423 9.33954 21.2423C7.19965 21.2423 5.33398 23.118 5.33398 25.2466V43.9577C5.33398 46.0976 7.19965 47.9637 9.33954 47.9637Z M44.8833 0.403875C44.3485 -0.134299 43.5524 -0.134299 43.0176 0.403875L39.43 3.97953L39.2645 4.14482C37.1372 3.07958 34.7522 2.5476 32.0961 2.54248C32.0831 2.54248 32.0703 2.54205 32.0572 2.54205H32.0568C32.0434 2.54205 32.031 2.54248 32.0175 2.54248C29.3617 2.5476 26.9766 3.07958 24.8496 4.14482L24.6836 3.97953L21.0962 0.403875C20.561 -0.134299 19.7653 -0.134299 19.2305 0.403875C18.6954 0.939059 18.6954 1.73329 19.2305 2.26805L22.7009 5.73906C21.5827 6.48567 20.5687 7.39928 19.6869 8.44424C17.5759 10.9465 16.2294 14.2031 16.0442 17.7316C16.0425 17.7683 16.0389 17.8046 16.0372 17.8414C16.0258 18.0816 16.0205 18.3231 16.0205 18.5655H48.0933C48.0933 18.3231 48.0876 18.0816 48.0767 17.8414C48.075 17.8046 48.0713 17.7683 48.0692 17.7316C47.8845 14.2031 46.5375 10.9463 44.4265 8.44445C43.5451 7.3995 42.5307 6.48588 41.4125 5.73927L44.8833 2.26826C45.4185 1.73329 45.4185 0.939059 44.8833 0.403875ZM25.3713 13.8952C24.2646 13.8952 23.3674 12.998 23.3674 11.8913C23.3674 10.7847 24.2646 9.88748 25.3713 9.88748C26.478 9.88748 27.3751 10.7847 27.3751 11.8913C27.3751 12.998 26.478 13.8952 25.3713 13.8952ZM38.7426 13.8952C37.6359 13.8952 36.7387 12.998 36.7387 11.8913C36.7387 10.7847 37.6359 9.88748 38.7426 9.88748C39.8492 9.88748 40.7464 10.7847 40.7464 11.8913C40.7464 12.998 39.8492 13.8952 38.7426 13.8952Z",
            "ios" => "M0.297535 47.2445H5.58995V24.7145H0.297535V47.2445ZM2.9333 21.76C4.59103 21.76 5.88749 20.4847 5.88749 18.8907C5.88749 17.2753 4.59103 16 2.9333 16C1.29646 16 0 17.2753 0 18.8907C0 20.4847 1.29646 21.76 2.9333 21.76ZM23.211 16.0635C14.2628 16.0635 8.65125 22.1637 8.65125 31.92C8.65125 41.6761 14.2624 47.755 23.211 47.755C32.1377 47.755 37.7492 41.6761 37.7492 31.92C37.7492 22.1637 32.1383 16.0636 23.211 16.0636V16.0635ZM23.211 20.7398C28.6735 20.7398 32.159 25.0757 32.159 31.9197C32.159 38.7425 28.6732 43.0787 23.211 43.0787C17.7273 43.0787 14.2628 38.7428 14.2628 31.9197C14.2628 25.0757 17.7275 20.7398 23.211 20.7398ZM39.9821 38.6153C40.2159 44.2693 44.8493 47.7548 51.9057 47.7548C59.3238 47.7548 64 44.0989 64 38.2749C64 33.7053 61.3645 31.1335 55.1368 29.7095L51.6085 28.9018C47.8462 28.0093 46.2948 26.819 46.2948 24.7785C46.2948 22.2277 48.6328 20.5276 52.0973 20.5276C55.6042 20.5276 58.0061 22.2493 58.2613 25.1186H63.4897C63.3624 19.7197 58.8988 16.0637 52.14 16.0637C45.4657 16.0637 40.726 19.7407 40.726 25.1823C40.726 29.5607 43.404 32.2812 49.0575 33.5781L53.0323 34.5133C56.9006 35.4273 58.4737 36.7025 58.4737 38.913C58.4737 41.4636 55.9015 43.2915 52.2036 43.2915C48.4629 43.2915 45.636 41.4423 45.2958 38.6153H39.9821Z",
            "macos" => "M8.03308 23.5264C2.62246 32.9156 6.06209 47.1641 12.0454 55.8034C15.032 60.1227 18.0557 63.9998 22.1972 63.9998C22.2753 63.9998 22.3536 63.9984 22.4337 63.9952C24.3795 63.9176 25.7856 63.3185 27.1452 62.7396C28.6715 62.0891 30.2501 61.4165 32.7262 61.4165C35.0818 61.4165 36.5851 62.0672 38.0388 62.6963C39.4716 63.3162 40.9473 63.9575 43.128 63.9165C47.793 63.8297 50.6573 59.6459 53.1844 55.9551C55.8214 52.1015 57.1442 48.3599 57.5905 46.9301L57.6085 46.8732C57.6935 46.6191 57.5735 46.3417 57.3299 46.2299C57.3232 46.2267 57.2984 46.2164 57.2915 46.2135C56.47 45.8776 49.2638 42.6807 49.188 33.9675C49.1177 26.8884 54.594 23.1397 55.6923 22.4603L55.7435 22.4284C55.8625 22.3518 55.9454 22.2303 55.9735 22.0914C56.0016 21.9527 55.9722 21.8083 55.8925 21.6916C52.1125 16.1599 46.3189 15.3263 43.9864 15.226C43.6479 15.1922 43.2986 15.1752 42.9477 15.1752C40.2081 15.1752 37.5837 16.2099 35.4752 17.0412C34.0198 17.6151 32.7627 18.1108 31.8956 18.1108C30.9214 18.1108 29.6571 17.6091 28.1931 17.0282C26.2353 16.2512 24.0163 15.3707 21.6672 15.3707C21.6112 15.3707 21.556 15.3714 21.5016 15.3724C16.0396 15.4528 10.8785 18.5777 8.03308 23.5264Z M43.9917 0.000159046C40.6841 0.134874 36.7163 2.17091 34.3447 4.94872C32.3292 7.28357 30.3603 11.1764 30.879 15.1004C30.9116 15.3459 31.1113 15.5354 31.3583 15.5545C31.5816 15.5719 31.8095 15.5807 32.0365 15.5809C35.2707 15.5809 38.7597 13.7916 41.1423 10.9106C43.6501 7.86838 44.9181 3.96417 44.5346 0.467044C44.5043 0.192998 44.2632 -0.0105426 43.9917 0.000159046Z",
            "linux" => "M7 10H57C59.2092 10 61 11.7909 61 14V46C61 48.2091 59.2092 50 57 50H38L41 56H48C49.1046 56 50 56.8954 50 58C50 59.1046 49.1046 60 48 60H16C14.8954 60 14 59.1046 14 58C14 56.8954 14.8954 56 16 56H23L26 50H7C4.79086 50 3 48.2091 3 46V14C3 11.7909 4.79086 10 7 10ZM7 14V42H57V14H7Z",
            "web" => "M32 4C16.536 4 4 16.536 4 32C4 47.464 16.536 60 32 60C47.464 60 60 47.464 60 32C60 16.536 47.464 4 32 4ZM10.6016 28H20.6523C21.1065 22.0678 22.7313 16.699 25.2871 12.7041C18.0119 15.2691 12.4505 20.8405 10.6016 28ZM10.6016 36C12.4504 43.1594 18.012 48.731 25.2871 51.2959C22.7314 47.301 21.1066 41.9322 20.6523 36H10.6016ZM28.6836 36C29.1863 41.9759 30.9697 47.3246 32 49.2168C33.0303 47.3246 34.8137 41.9759 35.3164 36H28.6836ZM35.3164 28C34.8137 22.0241 33.0303 16.6754 32 14.7832C30.9697 16.6754 29.1863 22.0241 28.6836 28H35.3164ZM38.7129 12.7041C41.2687 16.699 42.8935 22.0678 43.3477 28H53.3984C51.5495 20.8405 45.9881 15.2691 38.7129 12.7041ZM43.3477 36C42.8934 41.9322 41.2686 47.301 38.7129 51.2959C45.988 48.731 51.5496 43.1594 53.3984 36H43.3477Z",
            "tv" => "M12 12H52C55.3137 12 58 14.6863 58 18V42C58 45.3137 55.3137 48 52 48H36L39 54H45C46.1046 54 47 54.8954 47 56C47 57.1046 46.1046 58 45 58H19C17.8954 58 17 57.1046 17 56C17 54.8954 17.8954 54 19 54H25L28 48H12C8.68629 48 6 45.3137 6 42V18C6 14.6863 8.68629 12 12 12ZM12 18V42H52V18H12Z",
            "automotive" => "M20 18C21.6234 14.0435 25.4385 11 30 11H34C38.5615 11 42.3766 14.0435 44 18L48.5967 19.1494C50.3804 19.5953 51.7868 20.9582 52.29 22.7256L54 28V46C54 48.2091 52.2091 50 50 50H47C44.7909 50 43 48.2091 43 46V44H21V46C21 48.2091 19.2091 50 17 50H14C11.7909 50 10 48.2091 10 46V28L11.71 22.7256C12.2132 20.9582 13.6196 19.5953 15.4033 19.1494L20 18ZM20 22L16.5 22.875L14 30V38H50V30L47.5 22.875L44 22H20ZM19 32C17.3431 32 16 33.3431 16 35C16 36.6569 17.3431 38 19 38C20.6569 38 22 36.6569 22 35C22 33.3431 20.6569 32 19 32ZM45 32C43.3431 32 42 33.3431 42 35C42 36.6569 43.3431 38 45 38C46.6569 38 48 36.6569 48 35C48 33.3431 46.6569 32 45 32Z",
            _ => "M32 4C16.536 4 4 16.536 4 32C4 47.464 16.536 60 32 60C47.464 60 60 47.464 60 32C60 16.536 47.464 4 32 4ZM10.6016 28H20.6523C21.1065 22.0678 22.7313 16.699 25.2871 12.7041C18.0119 15.2691 12.4505 20.8405 10.6016 28ZM10.6016 36C12.4504 43.1594 18.012 48.731 25.2871 51.2959C22.7314 47.301 21.1066 41.9322 20.6523 36H10.6016ZM28.6836 36C29.1863 41.9759 30.9697 47.3246 32 49.2168C33.0303 47.3246 34.8137 41.9759 35.3164 36H28.6836ZM35.3164 28C34.8137 22.0241 33.0303 16.6754 32 14.7832C30.9697 16.6754 29.1863 22.0241 28.6836 28H35.3164ZM38.7129 12.7041C41.2687 16.699 42.8935 22.0678 43.3477 28H53.3984C51.5495 20.8405 45.9881 15.2691 38.7129 12.7041ZM43.3477 36C42.8934 41.9322 41.2686 47.301 38.7129 51.2959C45.988 48.731 51.5496 43.1594 53.3984 36H43.3477Z"
        };

    /// <summary>
    /// Some classes share a color: windows with web, and ios with macos.
    /// </summary>
    private static string BuildPlatformBadgeBrush(string deviceClass)
        => deviceClass switch
        {
            "android" => "#77D44B",
            "windows" or "web" => "#58A9FF",
            "ios" or "macos" => "#8C97A8",
            "linux" => "#E2B64B",
            "tv" => "#9B7CFF",
            "automotive" => "#FF8C5A",
            _ => "#5B6575"
        };

    /// <summary>
    /// Example: a location label with a same-day timestamp gives "label • HH:mm". A blank label is
    /// replaced by the unknown-location string, and with no timestamp the location text stands
    /// alone without the bullet.
    /// </summary>
    private static string BuildMetaLine(string? locationLabel, DateTimeOffset? lastSeenUtc)
    {
        var locationText = string.IsNullOrWhiteSpace(locationLabel)
            ? GetString("Settings.UnknownLocation")
            : locationLabel;
        var timestampText = FormatMetaTimestamp(lastSeenUtc);

        return string.IsNullOrWhiteSpace(timestampText)
            ? locationText
            : $"{locationText} • {timestampText}";
    }

    /// <summary>
    /// Converts to the machine's local time and applies a fixed day.month.year hour:minute pattern,
    /// so the field order does not follow the culture's default date format.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset? timestamp)
        => timestamp is null
            ? GetString("Settings.UnknownValue")
            : timestamp.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Returns an empty string for a null timestamp, which tells BuildMetaLine to leave out the
    /// bullet and time part.
    /// </summary>
    private static string FormatMetaTimestamp(DateTimeOffset? timestamp)
    {
        if (timestamp is null)
        {
            return string.Empty;
        }

        // Both sides of the comparison are local calendar dates, so "today" follows the local time
        // zone, not UTC.
        var localTimestamp = timestamp.Value.ToLocalTime();
        var today = DateTimeOffset.Now.Date;

        // A timestamp from today shows only hours and minutes; any other day, past or future,
        // shows only the date.
        return localTimestamp.Date == today
            ? localTimestamp.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture)
            : localTimestamp.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// A string without an offset is read as UTC, and one with an offset is converted to UTC. Blank
    /// or unparseable input yields null instead of an exception.
    /// </summary>
    private static DateTimeOffset? ParseTimestamp(string? value)
        => string.IsNullOrWhiteSpace(value) || !DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var parsedTimestamp)
            ? null
            : parsedTimestamp;
}
