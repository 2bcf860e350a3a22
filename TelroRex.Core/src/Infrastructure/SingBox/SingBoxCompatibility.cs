namespace TelroRex.Core.Infrastructure.SingBox;

/// <summary>
/// Compatibility notes for bundled sing-box versions and schema assumptions.
/// Update when changing the downloaded binary or upgrading the supported line.
/// </summary>
public static class SingBoxCompatibility
{
    /// <summary>Version of the bundled sing-box binary (GitHub release tag without "v").</summary>
    public const string ShippedSingBoxVersion = "1.13.5";

    /// <summary>Inclusive semver line we generate configs for.</summary>
    public const string SupportedVersionMin = "1.13";

    /// <summary>
    /// Upper bound of the same inclusive line; equal to the minimum, so only 1.13.x is supported.
    /// The notes text hardcodes "v1.13.5" rather than reading ShippedSingBoxVersion, so both must
    /// be edited together.
    /// </summary>
    public const string SupportedVersionMax = "1.13";

    /// <summary>Human-readable migration / support notes (e.g. for logs or support bundle).</summary>
    public static string GetCompatibilityNotes() =>
        $"sing-box {SupportedVersionMin}.x (download v1.13.5 windows-amd64|arm64|386 zip from GitHub releases); " +
        "DNS: typed server format; TUN: merged address/route_address; inbound sniff: route action; " +
        "dialers: explicit domain_resolver; VLESS: omit flow when API sends none; " +
        "update VALREDOR_SINGBOX_SHA256 when pinning hash.";
}
