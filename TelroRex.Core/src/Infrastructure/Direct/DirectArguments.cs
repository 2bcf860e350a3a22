/*
 * Validates and normalizes direct-mode options, then turns them into command-line arguments for an
 * external driver process. ValidateOptions checks the profile, the configuration size and
 * conflicting modes, parses the advanced JSON when it is enabled, and rewrites both domain lists
 * through NormalizeDomains into sorted, deduplicated, newline-joined ASCII text. Build runs
 * ValidateOptions first, so it only emits arguments for options that passed those checks.
 * CreateAdvancedExample produces a starter JSON document whose shape passes ValidateConfiguration.
 * Every rejection surfaces as a DirectModeException carrying a short reason code.
 */
using TelroRex.Core.Application.Ports;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace TelroRex.Core.Infrastructure.Direct;

public static class DirectArguments
{
    /// <summary>
    /// Returns a new record built with `with`, so callers must use the result to get the normalized
    /// Domains and ExcludedDomains.
    /// </summary>
    public static DirectOptions ValidateOptions(DirectOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!Enum.IsDefined<DirectProfile>(options.Profile)) throw new DirectModeException("invalid_profile");
        // AdvancedConfiguration must be non-null even when advanced mode is off; the limit is
        // 262144 characters.
        if (options.AdvancedConfiguration is null || options.AdvancedConfiguration.Length > 262144)
            throw new DirectModeException("invalid_configuration");
        // Auto-detection and advanced configuration are mutually exclusive, which also keeps Build
        // from emitting two --state arguments.
        if (options.AutoDetect && options.UseAdvancedConfiguration) throw new DirectModeException("invalid_configuration");
        if (options.UseAdvancedConfiguration) ValidateConfiguration(options.AdvancedConfiguration);
        // The domain list may be empty only when AutoDetect is on, because that flag is passed as
        // allowEmpty.
        var domains = NormalizeDomains(options.Domains, options.AutoDetect);
        var exclusions = NormalizeDomains(options.ExcludedDomains, allowEmpty: true);
        // Without auto-detection, at least one domain must escape every exclusion. Example:
        // domains "a.com" and "x.a.com" with exclusion "a.com" are both covered, so empty_scope is
        // thrown. The "." prefix keeps "ba.com" from matching "a.com".
        if (!options.AutoDetect && domains.All(domain => exclusions.Any(excluded =>
                domain.Equals(excluded, StringComparison.Ordinal) ||
                domain.EndsWith("." + excluded, StringComparison.Ordinal))))
            throw new DirectModeException("empty_scope");
        return options with
        {
            Domains = string.Join('\n', domains),
            ExcludedDomains = string.Join('\n', exclusions)
        };
    }

    private static void ValidateConfiguration(string text)
    {
        try
        {
            // MaxDepth 32 bounds nesting; deeper input throws JsonException, which the catch below
            // turns into invalid_configuration.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            // The root must be an object with an integer "schema" equal to 1 and a "profiles"
            // array of 1 to 128 entries.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("schema", out var schema) ||
                schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out var version) || version != 1 ||
                !root.TryGetProperty("profiles", out var profiles) || profiles.ValueKind != JsonValueKind.Array ||
                profiles.GetArrayLength() is < 1 or > 128)
                throw new DirectModeException("invalid_configuration");
            foreach (var profile in profiles.EnumerateArray())
            {
                // A profile whose string "extends" names a key in the root "templates" object
                // skips the filter check; the template itself is not inspected here.
                if (profile.ValueKind == JsonValueKind.Object &&
                    profile.TryGetProperty("extends", out var parent) &&
                    parent.ValueKind == JsonValueKind.String &&
                    root.TryGetProperty("templates", out var templates) &&
                    templates.ValueKind == JsonValueKind.Object &&
                    templates.TryGetProperty(parent.GetString()!, out _)) continue;
                // Every other profile needs a "filter" object with a non-empty "domains.include"
                // array, a non-empty "include_ip" array, or both.
                if (profile.ValueKind != JsonValueKind.Object || !profile.TryGetProperty("filter", out var filter) ||
                    filter.ValueKind != JsonValueKind.Object)
                    throw new DirectModeException("invalid_configuration");
                var hasDomains = filter.TryGetProperty("domains", out var domains) &&
                    domains.ValueKind == JsonValueKind.Object &&
                    domains.TryGetProperty("include", out var includedDomains) &&
                    includedDomains.ValueKind == JsonValueKind.Array &&
                    includedDomains.GetArrayLength() > 0;
                var hasAddresses = filter.TryGetProperty("include_ip", out var addresses) &&
                    addresses.ValueKind == JsonValueKind.Array && addresses.GetArrayLength() > 0;
                if (!hasDomains && !hasAddresses) throw new DirectModeException("invalid_configuration");
            }
        }
        catch (JsonException error)
        {
            throw new DirectModeException("invalid_configuration", error);
        }
    }

    /// <summary>
    /// Throws invalid_domains when Domains holds no valid entry, because NormalizeDomains runs
    /// without allowEmpty. Both profiles share the same normalized include list.
    /// </summary>
    public static string CreateAdvancedExample(DirectOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var domains = NormalizeDomains(options.Domains);
        var configuration = new
        {
            schema = 1,
            profiles = new object[]
            {
                new
                {
                    name = "TLS and HTTP",
                    filter = new
                    {
                        transports = TcpTransports,
                        ports = options.HandleHttp ? WebPorts : TlsPorts,
                        protocols = TcpProtocols,
                        domains = new { include = domains }
                    },
                    payloads = new { types = HandshakePayloads },
                    run = Array.Empty<object>(),
                    script = "return {{action='split', positions={'host+1'}, reverse=false}}"
                },
                new
                {
                    name = "QUIC",
                    filter = new
                    {
                        transports = UdpTransports,
                        ports = TlsPorts,
                        protocols = QuicProtocols,
                        domains = new { include = domains }
                    },
                    actions = new[]
                    {
                        new
                        {
                            action = "ip_fragment",
                            ip_fragment = 640,
                            ip_fragment_second = 0
                        }
                    }
                }
            }
        };
        return JsonSerializer.Serialize(configuration, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// 6 and 17 are the IP protocol numbers for TCP and UDP.
    /// </summary>
    private static readonly int[] TcpTransports = [6];
    private static readonly int[] UdpTransports = [17];
    private static readonly string[] TcpProtocols = ["tls", "http"];
    private static readonly string[] QuicProtocols = ["quic"];
    private static readonly string[] HandshakePayloads = ["tls_client_hello", "http_req"];
    /// <summary>
    /// Each port entry is a min/max pair; here every pair covers a single port.
    /// </summary>
    private static readonly object[] WebPorts =
        [new { min = 80, max = 80 }, new { min = 443, max = 443 }];
    private static readonly object[] TlsPorts = [new { min = 443, max = 443 }];

    /// <summary>
    /// Splits on CR and LF separately; the empty piece between "\r\n" is dropped by
    /// RemoveEmptyEntries. Lines starting with '#' are comments.
    /// </summary>
    public static IReadOnlyList<string> NormalizeDomains(string text, bool allowEmpty = false)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > 65536) throw new DirectModeException("invalid_domains");
        var unique = new SortedSet<string>(StringComparer.Ordinal);
        var idn = new IdnMapping();
        foreach (var originalLine in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = originalLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // Only one leading "*." is removed, so "*.*.a.com" keeps its second wildcard and then
            // fails the character check.
            if (line.StartsWith("*.", StringComparison.Ordinal)) line = line[2..];
            string domain;
            try
            {
                // Trailing dots are dropped before IDN conversion, then the result is lowercased.
                // Example: " *.Example.COM. " becomes "example.com".
                domain = idn.GetAscii(line.TrimEnd('.')).ToLowerInvariant();
            }
            catch (ArgumentException error)
            {
                throw new DirectModeException("invalid_domains", error);
            }
            // Rejects IP literals, names without a dot, totals outside 3 to 253 characters, and
            // labels that are empty (for example from ".."), longer than 63, hyphen-edged, or
            // contain anything beyond a-z, 0-9 and '-'.
            if (domain.Length is < 3 or > 253 || !domain.Contains('.') || IPAddress.TryParse(domain, out _) ||
                domain.Split('.').Any(label => label.Length is < 1 or > 63 || label[0] == '-' || label[^1] == '-' ||
                    label.Any(c => c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-'))))
                throw new DirectModeException("invalid_domains");
            unique.Add(domain);
            // The limit counts distinct names, so duplicates never push a list over 4096.
            if (unique.Count > 4096) throw new DirectModeException("invalid_domains");
        }
        if (!allowEmpty && unique.Count == 0) throw new DirectModeException("invalid_domains");
        // Ordinal sorting gives the same output for the same set regardless of input order.
        return unique.ToArray();
    }

    /// <summary>
    /// Only composes paths under sessionDirectory; nothing here writes domains.txt, exclude.txt,
    /// profiles.json or host-records.json.
    /// </summary>
    public static IReadOnlyList<string> Build(string runtimeDirectory, string sessionDirectory, DirectOptions options)
    {
        options = ValidateOptions(options);
        var arguments = new List<string>
        {
            "--driver-dir=" + Path.GetFullPath(runtimeDirectory),
            "--domains=" + Path.GetFullPath(Path.Combine(sessionDirectory, "domains.txt")),
            "--exclude=" + Path.GetFullPath(Path.Combine(sessionDirectory, "exclude.txt")),
            "--profile=" + options.Profile.ToString().ToLowerInvariant(),
            options.HandleHttp ? "--http=1" : "--http=0",
            options.HandleQuic ? "--quic=1" : "--quic=0"
        };
        if (options.AutoDetect)
        {
            arguments.Add("--auto=1");
            arguments.Add("--state=" + Path.GetFullPath(Path.Combine(sessionDirectory, "host-records.json")));
        }
        if (options.UseAdvancedConfiguration)
        {
            arguments.Add("--config=" + Path.GetFullPath(Path.Combine(sessionDirectory, "profiles.json")));
            arguments.Add("--state=" + Path.GetFullPath(Path.Combine(sessionDirectory, "host-records.json")));
        }
        return arguments;
    }
}
