using System.Net;

namespace TelroRex.Core.Infrastructure.Testing;

/// <summary>
/// Параметры тестового узла из <c>vless://</c> URI.
/// </summary>
public sealed record VlessTestProfile
{
    public required string Uuid { get; init; }
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required string Flow { get; init; }
    public required string PublicKey { get; init; }
    public required string ShortId { get; init; }
    public required string ServerName { get; init; }
    public string? Fingerprint { get; init; }

    public static VlessTestProfile Parse(string vlessUri)
    {
        if (string.IsNullOrWhiteSpace(vlessUri))
            throw new ArgumentException("VLESS URI is empty", nameof(vlessUri));

        if (!Uri.TryCreate(vlessUri, UriKind.Absolute, out var uri))
            throw new ArgumentException("Invalid VLESS URI", nameof(vlessUri));

        return Parse(uri);
    }

    public static VlessTestProfile Parse(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        if (!string.Equals(uri.Scheme, "vless", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("URI scheme must be vless://", nameof(uri));

        var uuid = uri.UserInfo;
        if (string.IsNullOrWhiteSpace(uuid))
            throw new ArgumentException("Missing UUID in VLESS URI", nameof(uri));

        var host = uri.Host;
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("Missing host in VLESS URI", nameof(uri));

        // Uri reports -1 for a missing port when the scheme has no default port, as with vless, so
        // a URI without a port gets 443.
        var port = uri.Port > 0 ? uri.Port : 443;
        var query = ParseQuery(uri.Query);

        var flow = GetRequired(query, "flow");
        var publicKey = GetRequired(query, "pbk");
        var shortId = GetRequired(query, "sid");
        var serverName = GetRequired(query, "sni");
        // fp is optional: when absent the fingerprint stays null, and a blank value is turned into
        // null below.
        query.TryGetValue("fp", out var fingerprint);

        // Only checks the UUID: text that is not a GUID throws FormatException here. The original
        // string is stored, not the parsed Guid.
        _ = Guid.Parse(uuid);
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(uri), "Invalid port");

        return new VlessTestProfile
        {
            Uuid = uuid,
            Host = host,
            Port = port,
            Flow = flow,
            PublicKey = publicKey,
            ShortId = shortId,
            ServerName = serverName,
            Fingerprint = string.IsNullOrWhiteSpace(fingerprint) ? null : fingerprint
        };
    }

    /// <summary>
    /// Builds a case-insensitive map of URL-decoded keys and values. A blank query or a lone '?'
    /// gives an empty map. A later duplicate overwrites an earlier one, so flow=a&amp;flow=b yields
    /// b.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
            return result;

        var trimmed = query.StartsWith('?') ? query[1..] : query;
        if (string.IsNullOrWhiteSpace(trimmed))
            return result;

        foreach (var pair in trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var index = pair.IndexOf('=');
            // A pair with no '=' is stored as a key with an empty value, which GetRequired then
            // treats as missing. So is a pair that starts with '='; for "=x" the key is "=x".
            if (index <= 0)
            {
                result[WebUtility.UrlDecode(pair)] = string.Empty;
                continue;
            }

            var key = WebUtility.UrlDecode(pair[..index]);
            // Only the first '=' splits the pair, so "a=b=c" gives key a and value "b=c".
            var value = WebUtility.UrlDecode(pair[(index + 1)..]);
            if (!string.IsNullOrWhiteSpace(key))
                result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// A whitespace-only value counts as missing. The exception names the key but no parameter.
    /// </summary>
    private static string GetRequired(Dictionary<string, string> query, string key)
    {
        if (query.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            return value;

        throw new ArgumentException($"Missing required VLESS param: {key}");
    }
}
