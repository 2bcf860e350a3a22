/*
 * Checks for a newer release by fetching JSON from the website's /api/download endpoint. The
 * service does one GET and passes the body, the base address and the current UI culture name to
 * the parser. The parser checks the version and download URL, resolves a relative URL against the
 * base and picks localized release notes. Any failure except the caller's own cancellation yields
 * null, which the update check reports as no update.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.Ports;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Infrastructure.Updates;

/// <summary>
/// Parses website download metadata (/api/download).
/// </summary>
public static class WebsiteUpdateMetadataParser
{
    /// <summary>
    /// Binding target for the payload. releaseNotes is kept as a raw element because it may be a
    /// plain string or an object keyed by locale. A missing fileSize stays 0.
    /// </summary>
    private sealed class WebsiteUpdateMetadataDto
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string? DownloadUrl { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("fileSize")]
        public long FileSize { get; set; }

        [JsonPropertyName("releaseNotes")]
        public JsonElement? ReleaseNotes { get; set; }
    }

    public static WebsiteUpdateMetadata? Parse(string json, string websiteBaseUrl, string? locale = null)
    {
        if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(websiteBaseUrl))
            return null;

        WebsiteUpdateMetadataDto? dto;
        JsonElement? rawReleaseNotes = null;

        try
        {
            // The document is parsed first to reject non-object roots and to copy releaseNotes
            // out. Clone is needed because elements of a disposed JsonDocument can no longer be
            // read.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            if (doc.RootElement.TryGetProperty("releaseNotes", out var notesElement))
                rawReleaseNotes = notesElement.Clone();

            // A type mismatch, such as fileSize sent as a string, throws here and is caught, so
            // the whole payload is rejected.
            dto = JsonSerializer.Deserialize<WebsiteUpdateMetadataDto>(doc.RootElement.GetRawText(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            return null;
        }

        if (dto is null || string.IsNullOrWhiteSpace(dto.Version) || string.IsNullOrWhiteSpace(dto.DownloadUrl))
            return null;

        // The version must parse as System.Version: "1.4.2" passes, while "v1.4.2" and a bare "2"
        // fail.
        if (!Version.TryParse(dto.Version.Trim(), out _))
            return null;

        var downloadUrl = MakeAbsoluteHttpUrl(dto.DownloadUrl.Trim(), websiteBaseUrl.Trim());
        if (downloadUrl is null)
            return null;

        // A missing checksum becomes an empty string; its format is not checked.
        var checksum = dto.Sha256?.Trim() ?? string.Empty;
        // The DTO binds case-insensitively, but TryGetProperty above matches exactly. A key
        // spelled ReleaseNotes therefore reaches only the DTO, and this plain-string copy covers
        // that case.
        string? releaseNotesFallback = dto.ReleaseNotes is { ValueKind: JsonValueKind.String } ns
            ? ns.GetString()
            : null;
        string releaseNotes = ResolveReleaseNotes(rawReleaseNotes, releaseNotesFallback, locale);
        // A negative or missing size comes out as 0.
        long fileSize = dto.FileSize > 0 ? dto.FileSize : 0;

        return new WebsiteUpdateMetadata(dto.Version.Trim(), downloadUrl, checksum, fileSize, releaseNotes);
    }

    public static bool IsNewerVersion(string latest, string current)
    {
        if (string.IsNullOrWhiteSpace(latest))
            return false;

        if (!Version.TryParse(latest.Trim(), out var latestVersion))
            return false;

        // A blank or unparsable latest never counts as newer, but an unparsable current version
        // does. Components missing from a version rank below 0, so "1.2.0" is newer than "1.2".
        if (!Version.TryParse(current?.Trim() ?? string.Empty, out var currentVersion))
            return true;

        return latestVersion > currentVersion;
    }

    private static string? MakeAbsoluteHttpUrl(string url, string websiteBaseUrl)
    {
        // The base gets one trailing slash, so its last path segment is kept as a folder.
        if (!Uri.TryCreate(websiteBaseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri))
            return null;

        // An absolute URL is kept only with an http or https scheme; for example, an ftp URL gives
        // null.
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute))
            return IsHttpOrHttps(absolute) ? absolute.ToString() : null;

        if (!Uri.TryCreate(baseUri, url.TrimStart('/'), out var relative))
            return null;

        return IsHttpOrHttps(relative) ? relative.ToString() : null;
    }

    private static bool IsHttpOrHttps(Uri uri) =>
        uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
        uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A string value is used as is. For an object, the keys tried are the full locale, its
    /// language part and then "en", matched case-sensitively, so pt_BR tries pt-BR, pt, en. After
    /// that comes the first string-valued property in document order. Anything else uses the
    /// plain-string fallback, or empty.
    /// </summary>
    private static string ResolveReleaseNotes(JsonElement? rawReleaseNotes, string? releaseNotesFallback, string? locale)
    {
        if (rawReleaseNotes is { ValueKind: JsonValueKind.String } s)
            return (s.GetString() ?? string.Empty).Trim();

        if (rawReleaseNotes is { ValueKind: JsonValueKind.Object } obj)
        {
            var normalizedLocale = NormalizeLocale(locale);
            // Without a locale argument, the current UI culture name is tried. For the invariant
            // culture this name is empty, and the loop skips it.
            normalizedLocale ??= System.Globalization.CultureInfo.CurrentUICulture?.Name;
            var languagePart = GetLanguagePart(normalizedLocale);

            foreach (var candidate in new[] { normalizedLocale, languagePart, "en" })
            {
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;
                if (obj.TryGetProperty(candidate, out var prop) && prop.ValueKind == JsonValueKind.String)
                    return (prop.GetString() ?? string.Empty).Trim();
            }

            foreach (var prop in obj.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.String)
                    return (prop.Value.GetString() ?? string.Empty).Trim();
            }

            // An object with no string values gives empty and does not reach the fallback.
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(releaseNotesFallback)
            ? string.Empty
            : releaseNotesFallback.Trim();
    }

    /// <summary>
    /// Trims and swaps underscores for dashes, so " en_US" becomes "en-US".
    /// </summary>
    private static string? NormalizeLocale(string? locale)
    {
        if (string.IsNullOrWhiteSpace(locale))
            return null;

        locale = locale.Trim();
        locale = locale.Replace('_', '-');

        return locale;
    }

    private static string? GetLanguagePart(string? locale)
    {
        if (string.IsNullOrWhiteSpace(locale))
            return null;

        var normalized = NormalizeLocale(locale);
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        int dashIndex = normalized.IndexOf('-');
        // Keeps the text before the first dash: "en-US" gives "en". Text with no dash, or with a
        // leading dash as in "-US", is returned whole.
        return dashIndex > 0 ? normalized[..dashIndex] : normalized;
    }
}

/// <summary>
/// As built by the parser, Version is trimmed and parses, DownloadUrl is absolute http or https,
/// Checksum and ReleaseNotes are never null, and FileSize is at least 0.
/// </summary>
public sealed record WebsiteUpdateMetadata(
    string Version,
    string DownloadUrl,
    string Checksum,
    long FileSize,
    string ReleaseNotes);

/// <summary>
/// Checks for updates by loading metadata from the website (/api/download).
/// </summary>
public sealed class WebsiteUpdateMetadataService : TelroRex.Core.Application.Ports.IWebsiteUpdateMetadataService
{
    private const string UpdateHttpClientName = "UpdateDownload";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<WebsiteUpdateMetadataService> _logger;
    private readonly string _websiteBaseUrl;

    public WebsiteUpdateMetadataService(
        IHttpClientFactory httpClientFactory,
        ILogger<WebsiteUpdateMetadataService> logger,
        string websiteBaseUrl)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _websiteBaseUrl = (websiteBaseUrl ?? throw new ArgumentNullException(nameof(websiteBaseUrl))).TrimEnd('/');
    }

    public async Task<WebsiteUpdateMetadata?> FetchLatestMetadataAsync(CancellationToken cancellationToken = default)
    {
        var url = $"{_websiteBaseUrl}/api/download";

        using var client = _httpClientFactory.CreateClient(UpdateHttpClientName);
        // The timeout applies only to this client. When it expires, the resulting cancellation is
        // still caught below, because the caller's token was not cancelled.
        client.Timeout = TimeSpan.FromSeconds(15);

        try
        {
            using var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // A 405 is logged at debug level and means no metadata. Any other failing status
                // throws from EnsureSuccessStatusCode and is logged as a warning.
                if (response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
                {
                    _logger.LogDebug("Website update endpoint {Url} returned 405; treating metadata as unavailable", url);
                    return null;
                }

                response.EnsureSuccessStatusCode();
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var locale = System.Globalization.CultureInfo.CurrentUICulture?.Name;

            return WebsiteUpdateMetadataParser.Parse(json, _websiteBaseUrl, locale);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Covers HTTP errors, timeouts and read failures; a cancellation requested through the
            // caller's token is rethrown.
            _logger.LogWarning(ex, "Failed to fetch website update metadata from {Url}", url);
            return null;
        }
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        var metadata = await FetchLatestMetadataAsync(cancellationToken).ConfigureAwait(false);
        // A failed fetch looks the same as being up to date. A found update is never marked
        // mandatory.
        if (metadata is null || !WebsiteUpdateMetadataParser.IsNewerVersion(metadata.Version, currentVersion))
            return new UpdateCheckResult { HasUpdate = false };

        return new UpdateCheckResult
        {
            HasUpdate = true,
            LatestVersion = metadata.Version,
            DownloadUrl = metadata.DownloadUrl,
            ReleaseNotes = metadata.ReleaseNotes,
            FileSize = metadata.FileSize,
            Checksum = metadata.Checksum,
            IsMandatory = false
        };
    }
}
