using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelroRex.Core.Application.Interfaces;
using TelroRex.Core.Application.Models;
using TelroRex.Core.Domain;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Infrastructure.Api;

/// <summary>
/// Shape of the server-list reply; the list is read as sent, with no empty default, so a reply
/// without "servers" leaves it null.
/// </summary>
internal sealed class ServersApiResponse
{
    [JsonPropertyName("servers")]
    public List<ServerDto> Servers { get; init; }
}

/// <summary>
/// Connection reply carrying one block per protocol; any block absent from the JSON stays null, so
/// callers must check each before use.
/// </summary>
internal sealed class ConnectionApiResponse
{
    [JsonPropertyName("expires_at")]
    public DateTime ExpiresAt { get; init; }

    /// <summary>
    /// Names which of the protocol blocks below the server wants used.
    /// </summary>
    [JsonPropertyName("preferred_protocol")]
    public string PreferredProtocol { get; init; }

    [JsonPropertyName("hysteria2")]
    public Hysteria2Dto Hysteria2 { get; init; }

    [JsonPropertyName("tuic")]
    public TuicDto Tuic { get; init; }

    [JsonPropertyName("vless")]
    public VlessDto Vless { get; init; }

    [JsonPropertyName("srsp")]
    public SrspDto Srsp { get; init; }
}

internal sealed class Hysteria2Dto
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("password")]
    public string Password { get; init; } = string.Empty;

    [JsonPropertyName("sni")]
    public string Sni { get; init; } = string.Empty;

    /// <summary>
    /// Obfs and its password carry no default, unlike the fields above, so they stay null when the
    /// server omits them.
    /// </summary>
    [JsonPropertyName("obfs")]
    public string Obfs { get; init; }

    [JsonPropertyName("obfs_password")]
    public string ObfsPassword { get; init; }
}

internal sealed class TuicDto
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("uuid")]
    public string Uuid { get; init; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; init; } = string.Empty;

    [JsonPropertyName("sni")]
    public string Sni { get; init; }
}

internal sealed class VlessDto
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("uuid")]
    public string Uuid { get; init; } = string.Empty;

    [JsonPropertyName("flow")]
    public string Flow { get; init; } = string.Empty;

    [JsonPropertyName("sni")]
    public string Sni { get; init; }

    [JsonPropertyName("public_key")]
    public string PublicKey { get; init; }

    [JsonPropertyName("short_id")]
    public string ShortId { get; init; }
}

/// <summary>
/// Key material for request signing; the JSON name "hmac_key" maps to the shorter property Key.
/// </summary>
internal sealed class HmacKeyResponse
{
    [JsonPropertyName("key_id")]
    public string KeyId { get; init; }

    [JsonPropertyName("hmac_key")]
    public string Key { get; init; }
}

/// <summary>
/// Both "token" and "access_token" are read, so either reply shape fills a field; the other stays
/// null.
/// </summary>
internal sealed class LoginResponse
{
    [JsonPropertyName("token")]
    public string Token { get; init; }

    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; init; }
}

internal sealed class GoogleNativeStartResponse
{
    [JsonPropertyName("url")]
    public string Url { get; init; }

    [JsonPropertyName("flow_id")]
    public string FlowId { get; init; }

    /// <summary>
    /// Poll interval arrives in milliseconds and is 0 when the field is missing.
    /// </summary>
    [JsonPropertyName("poll_interval_ms")]
    public int PollIntervalMs { get; init; }
}

/// <summary>
/// This flow uses camelCase JSON names, unlike the snake_case Google replies.
/// </summary>
internal sealed class SrsIdNativeStartResponse
{
    [JsonPropertyName("beginUrl")]
    public string BeginUrl { get; init; }

    [JsonPropertyName("pollToken")]
    public string PollToken { get; init; }

    [JsonPropertyName("pollIntervalMs")]
    public int PollIntervalMs { get; init; }
}

/// <summary>
/// Status drives the poll loop; Token and RefreshToken are only set once it succeeds, Error only on
/// failure.
/// </summary>
internal sealed class SrsIdNativePollResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; }

    [JsonPropertyName("token")]
    public string Token { get; init; }

    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; init; }

    [JsonPropertyName("error")]
    public string Error { get; init; }
}

internal sealed class GoogleNativePollResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; }

    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; init; }

    [JsonPropertyName("email")]
    public string Email { get; init; }

    [JsonPropertyName("error_code")]
    public string ErrorCode { get; init; }
}
