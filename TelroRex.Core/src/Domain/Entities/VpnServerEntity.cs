using System.Globalization;

namespace TelroRex.Core.Domain.Entities;

/// <summary>
/// Represents a VPN server entity from the backend API.
/// </summary>
public sealed record VpnServerEntity
{
    /// <summary>
    /// Unique server identifier.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Display name for the server.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Human-readable location (e.g., "Stockholm, Sweden").
    /// </summary>
    public required string Location { get; init; }

    /// <summary>
    /// ISO 3166-1 alpha-2 country code for flag display.
    /// </summary>
    public required string CountryCode { get; init; }

    /// <summary>
    /// VPN endpoint hostname or IP address.
    /// </summary>
    public required string Endpoint { get; init; }

    /// <summary>
    /// Port for VPN connection (defaults to 443).
    /// </summary>
    public int Port { get; init; } = 443;

    /// <summary>
    /// Lower numeric values indicate higher priority for auto-selection.
    /// </summary>
    public int Priority { get; init; } = 1;

    /// <summary>
    /// Current operational status of the server.
    /// </summary>
    public VpnServerStatus Status { get; init; }

    /// <summary>
    /// Last measured latency in milliseconds (null if never pinged).
    /// </summary>
    public int? PingMilliseconds { get; init; }

    /// <summary>
    /// Server load percentage (0-100), null if not reported.
    /// </summary>
    public int? LoadPercentage { get; init; }

    /// <summary>
    /// Number of currently active VPN users on this server.
    /// </summary>
    public int? ActiveUsers { get; init; }

    /// <summary>
    /// Supported protocols on this server.
    /// </summary>
    public IReadOnlyList<VpnProtocol> SupportedProtocols { get; init; } = [];

    /// <summary>
    /// Country code of the server's public egress IP (where traffic appears to exit).
    /// Empty or null for direct routes.
    /// </summary>
    public string? EgressCountryCode { get; init; }

    /// <summary>
    /// Flag emoji derived from CountryCode.
    /// </summary>
    public string Flag => CountryCodeToFlag(CountryCode);

    /// <summary>
    /// Flag emoji derived from EgressCountryCode (empty for direct servers).
    /// </summary>
    public string EgressFlag => !string.IsNullOrWhiteSpace(EgressCountryCode)
        ? CountryCodeToFlag(EgressCountryCode)
        : string.Empty;

    /// <summary>
    /// True when the server has an egress country of its own (relay chain).
    /// </summary>
    public bool HasRelayChain => !string.IsNullOrWhiteSpace(EgressCountryCode);

    /// <summary>
    /// True when this entry is an RU server that has a relay chain or a White List name.
    /// </summary>
    public bool IsWhiteListEntry =>
        CountryCode.Equals("RU", StringComparison.OrdinalIgnoreCase) &&
        (HasRelayChain ||
         Name.Contains("White List", StringComparison.OrdinalIgnoreCase) ||
         Name.Contains("Белых списков", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when relay chain flags should be shown. Always false for RU White-List rows.
    /// </summary>
    public bool ShowRelayChainFlags => HasRelayChain && !IsWhiteListEntry;

    /// <summary>
    /// True if this server supports the SRSP protocol.
    /// </summary>
    public bool HasSrspSupport => SupportedProtocols.Contains(VpnProtocol.Srsp);

    /// <summary>
    /// True if this server is a demo server (name or location contains "[Demo]").
    /// </summary>
    public bool IsDemo =>
        Name.Contains("[Demo]", StringComparison.OrdinalIgnoreCase) ||
        Location.Contains("[Demo]", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the display name, appending " (Direct)" or " [Demo]" if matching conditions apply.
    /// Optionally takes a localized name to use as the base instead of the raw name.
    /// White-List entries are shown as "Russia" (or "Russia [Demo]").
    /// </summary>
    public string GetDisplayName(string? localizedName = null)
    {
        // White-List entries return a fixed English name, so the localized name, "(Direct)" and
        // the raw Name are all ignored for them.
        if (IsWhiteListEntry)
        {
            return IsDemo ? "Russia [Demo]" : "Russia";
        }

        // A null, empty or whitespace localized name falls back to the raw Name.
        var baseName = string.IsNullOrWhiteSpace(localizedName) ? Name : localizedName;
        // "(Direct)" is detected on the raw Name, so a localized name that dropped it gets it
        // back, and it is never appended twice.
        if (Name.Contains("(Direct)", StringComparison.OrdinalIgnoreCase) &&
            !baseName.Contains("(Direct)", StringComparison.OrdinalIgnoreCase))
        {
            baseName += " (Direct)";
        }

        // IsDemo can be true from Location alone, so the suffix may be added even when Name has no
        // "[Demo]" in it.
        return IsDemo && !baseName.Contains("[Demo]", StringComparison.OrdinalIgnoreCase)
            ? baseName + " [Demo]"
            : baseName;
    }

    /// <summary>
    /// Short display label for the relay exit geography (e.g. "USA"), or null if direct server.
    /// </summary>
    public string? RelayViaLabel
    {
        get
        {
            // This matches HasRelayChain, so a direct server always yields null here.
            if (string.IsNullOrWhiteSpace(EgressCountryCode))
            {
                return null;
            }

            // RegionInfo throws for codes it does not recognize; the raw code as given is then
            // shown instead.
            try
            {
                return new RegionInfo(EgressCountryCode).EnglishName;
            }
            catch
            {
                return EgressCountryCode;
            }
        }
    }

    /// <summary>
    /// Checks if this server is available for connection.
    /// </summary>
    public bool IsAvailable() =>
        Status == VpnServerStatus.Online && (LoadPercentage == null || LoadPercentage < 90);

    /// <summary>
    /// Calculates a score for server selection (higher is better).
    /// </summary>
    public int CalculateScore()
    {
        if (!IsAvailable())
        {
            // Unavailable servers rank below every available one when sorted by score.
            return int.MinValue;
        }

        // Base score from ping (lower ping = higher score)
        var pingScore = PingMilliseconds.HasValue ? Math.Max(0, 500 - PingMilliseconds.Value) : 0;

        // Penalty for high load
        var loadScore = LoadPercentage.HasValue ? Math.Max(0, 100 - LoadPercentage.Value) : 50;

        // Priority bonus (lower priority value = higher score)
        var priorityScore = ((10 - Priority) * 50);

        // Missing ping scores as 0, the same as 500 ms or worse; missing load counts as 50%.
        // Priority above 10 makes the result negative. For example, ping 120, load 30 and priority
        // 1 give 380 + 70 + 450 = 900.
        return pingScore + loadScore + priorityScore;
    }

    /// <summary>
    /// Gets the SNI domain for this server.
    /// Format: sni.{ServerId}.edge-nodes.example
    /// </summary>
    public string GetSniDomain() => $"sni.{Id}.edge-nodes.example";

    /// <summary>
    /// Gets the generic domain for this server.
    /// Format: {ServerId}.edge-nodes.example
    /// </summary>
    public string GetDomain() => $"{Id}.edge-nodes.example";

    /// <summary>
    /// True when this backend row is a relay node, not the user-visible exit.
    /// </summary>
    public bool IsRelayNode() =>
        HasRelayChain ||
        ContainsRelayToken(Id) ||
        ContainsRelayToken(Name) ||
        ContainsRelayToken(Location) ||
        ContainsRelayToken(Endpoint);

    /// <summary>
    /// Null or whitespace never matches, and any substring such as "Relay" in any case counts.
    /// </summary>
    private static bool ContainsRelayToken(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Contains("relay", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Converts an ISO 3166-1 alpha-2 country code to a flag emoji.
    /// </summary>
    public static string CountryCodeToFlag(string code)
    {
        // Returning empty here makes Flag empty for blank or wrongly sized codes.
        if (string.IsNullOrWhiteSpace(code) || code.Length != 2)
        {
            return string.Empty;
        }

        // Regional Indicator Symbol offset: A = 0x1F1E6, B = 0x1F1E7, etc.
        const int offset = 0x1F1E6 - 'A';
        // Uppercasing is needed because offset is based on 'A'. For example, "se" becomes 'S'
        // (0x53), which maps to 0x1F1F8.
        var upperCode = code.ToUpperInvariant();
        // Each regional indicator lies outside the BMP, so every letter becomes a surrogate pair
        // and the flag is four UTF-16 chars long.
        var first = char.ConvertFromUtf32(upperCode[0] + offset);
        var second = char.ConvertFromUtf32(upperCode[1] + offset);
        return $"{first}{second}";
    }
}
