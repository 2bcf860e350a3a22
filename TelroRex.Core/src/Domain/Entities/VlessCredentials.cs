namespace TelroRex.Core.Domain.Entities;

/// <summary>
/// VLESS credentials from the connect API; ServerName is the reply's "sni".
/// </summary>
public sealed record VlessCredentials
{
    public string Host { get; init; } = string.Empty;

    public int Port { get; init; }

    public string Uuid { get; init; } = string.Empty;

    public string Flow { get; init; } = string.Empty;

    public string? ServerName { get; init; }

    public string? Fingerprint { get; init; }

    public string? PublicKey { get; init; }

    public string? ShortId { get; init; }
}
