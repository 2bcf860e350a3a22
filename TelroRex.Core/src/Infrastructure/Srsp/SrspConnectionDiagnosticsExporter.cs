using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Redaction and size limit for the daemon's connection-diagnostics bundles.
/// </summary>
public static class SrspConnectionDiagnosticsExporter
{
    /// <summary>
    /// Largest retained bundle, in UTF-8 bytes.
    /// </summary>
    public const int MaxBundleBytes = 512 * 1024;

    private static readonly string[] SecretNameParts =
    ["uuid", "token", "password", "secret", "authorization", "cookie", "private_key", "hmac"];

    /// <summary>
    /// Returns the bundle as JSON text with the value of every property whose name marks a secret
    /// replaced by "[redacted]".
    /// </summary>
    public static string Sanitize(JsonElement bundle)
    {
        var node = JsonNode.Parse(bundle.GetRawText());
        Redact(node);
        return node?.ToJsonString() ?? "null";
    }

    private static void Redact(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var name in obj.Select(pair => pair.Key).ToArray())
                {
                    if (SecretNameParts.Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase)))
                        obj[name] = "[redacted]";
                    else
                        Redact(obj[name]);
                }

                break;
            case JsonArray array:
                foreach (var item in array)
                    Redact(item);
                break;
        }
    }
}
