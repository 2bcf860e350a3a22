/*
 * Serves several repository interfaces with calls to the backend over one shared ApiHttpClient.
 * Most calls pass through SendAsync, then SendCoreAsync, then EnsureSuccessAsync: the body is
 * serialized as JSON, a refused status becomes an exception, and a typed reply is read. Two pieces
 * of per-session state are cached, the server list for five minutes and the HMAC key that signs
 * connect requests. Both are cleared when the client's token changes. The DTO classes below map
 * the JSON replies and request bodies by explicit property names.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain;
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Domain.Repositories;

namespace TelroRex.Core.Infrastructure.Api;

/// <summary>
/// The backend calls, on the routes of <see cref="ApiEndpoints"/>, over <see cref="ApiHttpClient"/>.
/// A refused call throws <see cref="HttpRequestException"/> with the reply's status code and its
/// "code: message" (402 is the plan gate).
/// </summary>
public sealed class VpnApiService :
    IVpnServerRepository,
    IConnectionRepository,
    IAccountRepository,
    IDeviceManagementRepository,
    IFamilyRepository,
    IParentalControlsRepository,
    IUserPreferencesRepository,
    ISplitTrafficRepository,
    IGameBoostRepository,
    ITrafficTelemetryReporter
{
    /// <summary>
    /// GetAllServersAsync reuses the cached list only while it is younger than this.
    /// </summary>
    private static readonly TimeSpan ServerListLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The shared client: its HttpClient carries every request, and its TokenChanged event resets
    /// this service's cached state.
    /// </summary>
    private readonly ApiHttpClient _api;
    private readonly ILogger<VpnApiService> _logger;
    /// <summary>
    /// Null before the first fetch and after a token change; in both cases the next
    /// GetAllServersAsync goes to the network.
    /// </summary>
    private IReadOnlyList<VpnServerEntity>? _servers;
    /// <summary>
    /// The UTC time of the last successful fetch. It is not reset on a token change, which does no
    /// harm because the null list already forces a refetch.
    /// </summary>
    private DateTime _serversFetchedAt;
    /// <summary>
    /// The key from the HmacIssue route. Null means the next connect or WarmUpAsync issues a new
    /// one; it is cleared on a token change and on a 400 reply to connect.
    /// </summary>
    private HmacKeyResponse? _hmacKey;

    /// <summary>
    /// Both dependencies are required; a null throws ArgumentNullException.
    /// </summary>
    public VpnApiService(ApiHttpClient api, ILogger<VpnApiService> logger)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A signing key and a server list belong to one session.
        _api.TokenChanged += (_, _) => (_hmacKey, _servers) = (null, null);
    }

    // Servers

    public async Task<IReadOnlyList<VpnServerEntity>> GetAllServersAsync(CancellationToken cancellationToken = default) =>
        _servers is { } servers && DateTime.UtcNow - _serversFetchedAt < ServerListLifetime
            ? servers
            : await RefreshServersAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Exact, case-sensitive id match over the cached or freshly fetched list; gives null when no
    /// server has that id.
    /// </summary>
    public async Task<VpnServerEntity?> GetServerByIdAsync(string serverId, CancellationToken cancellationToken = default) =>
        (await GetAllServersAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(s => s.Id == serverId);

    /// <summary>
    /// Case-insensitive country match; gives an empty list, not null, when nothing matches.
    /// </summary>
    public async Task<IReadOnlyList<VpnServerEntity>> GetServersByCountryAsync(string countryCode, CancellationToken cancellationToken = default) =>
        (await GetAllServersAsync(cancellationToken).ConfigureAwait(false))
            .Where(s => string.Equals(s.CountryCode, countryCode, StringComparison.OrdinalIgnoreCase))
            .ToList();

    /// <summary>
    /// Keeps available servers and takes the highest score. Ties keep the list order because
    /// OrderByDescending is stable. Gives null when the list is empty or no server is available.
    /// </summary>
    public async Task<VpnServerEntity?> GetBestServerAsync(CancellationToken cancellationToken = default) =>
        (await GetAllServersAsync(cancellationToken).ConfigureAwait(false))
            .Where(s => s.IsAvailable())
            .OrderByDescending(s => s.CalculateScore())
            .FirstOrDefault();

    /// <summary>
    /// Makes no network call, so the result can be null or older than ServerListLifetime.
    /// </summary>
    public IReadOnlyList<VpnServerEntity>? GetCachedServers() => _servers;

    /// <summary>
    /// Always fetches, whatever the cache holds, and replaces the cache only after a successful,
    /// parsed reply.
    /// </summary>
    public async Task<IReadOnlyList<VpnServerEntity>> RefreshServersAsync(CancellationToken cancellationToken = default)
    {
        using var response = await ServerInventoryRequest.SendAsync(_api.HttpClient, cancellationToken).ConfigureAwait(false);
        // A refused reply throws here, before the cache is touched, so the previous list stays
        // cached.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // A null reply or a missing "servers" array becomes an empty list, and that empty list is
        // cached and served for the next five minutes.
        var reply = await response.Content.ReadFromJsonAsync<ServersApiResponse>(ApiHttpClient.Json, cancellationToken).ConfigureAwait(false);
        var servers = (reply?.Servers ?? []).Select(ToEntity).ToList();
        (_servers, _serversFetchedAt) = (servers, DateTime.UtcNow);
        _logger.LogInformation("Server list fetched: {Count} servers", servers.Count);
        return servers;
    }

    /// <summary>
    /// Converts one server record without failing on unknown values. A status that Enum.TryParse
    /// rejects, null included, becomes Unknown. Protocol names that do not parse are dropped rather
    /// than failing the whole list. A blank egress country becomes null. Enum.TryParse also accepts
    /// numeric strings.
    /// </summary>
    private static VpnServerEntity ToEntity(ServerDto dto) => new()
    {
        Id = dto.Id,
        Name = dto.Name,
        Location = dto.Location,
        CountryCode = dto.CountryCode,
        Endpoint = dto.Endpoint,
        Port = dto.Port,
        Priority = dto.Priority,
        Status = Enum.TryParse<VpnServerStatus>(dto.Status, true, out var status) ? status : VpnServerStatus.Unknown,
        LoadPercentage = dto.LoadPercentage,
        ActiveUsers = dto.ActiveUsers,
        SupportedProtocols = (dto.Protocols ?? [])
            .Select(p => Enum.TryParse<VpnProtocol>(p, true, out var protocol) ? protocol : (VpnProtocol?)null)
            .OfType<VpnProtocol>()
            .ToList(),
        EgressCountryCode = string.IsNullOrWhiteSpace(dto.EgressCountryCode) ? null : dto.EgressCountryCode,
    };

    // Connect: /api/connect signed with the key from /me/hmac-issue

    public async Task<ConnectionCredentials> RequestCredentialsAsync(string serverId, CancellationToken cancellationToken = default)
    {
        // Reuses the cached key; IssueKeyAsync both fetches a new one and stores it.
        var key = _hmacKey ?? await IssueKeyAsync(cancellationToken).ConfigureAwait(false);
        // The body is serialized once, and this exact string is both signed and sent. Serializing
        // it again for the request could change bytes and break the signature.
        var body = JsonSerializer.Serialize(new { server_id = serverId, protocol = "srsp" });
        // Unix seconds from the client's clock, formatted with the invariant culture so the header
        // holds plain ASCII digits.
        var timestamp = new DateTimeOffset(_api.UtcNow, TimeSpan.Zero).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The signed text is the method, the signing path, the timestamp and the body, joined by
        // '\n'. The same timestamp string goes into X-Timestamp.
        var signed = $"POST\n{ApiEndpoints.Connect.RequestSigningPath}\n{timestamp}\n{body}";
        // HMAC-SHA256 keyed with the UTF-8 bytes of the key string as received, written as 64
        // lowercase hex characters.
        var signature = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(key.Key), System.Text.Encoding.UTF8.GetBytes(signed))).ToLowerInvariant();

        // The request goes to Connect.Request, while the signature covers
        // Connect.RequestSigningPath.
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiEndpoints.Connect.Request)
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"),
        };
        // The key id, timestamp and signature headers must all come from the same key and string
        // as above.
        request.Headers.Add("X-Key-Id", key.KeyId);
        request.Headers.Add("X-Timestamp", timestamp);
        request.Headers.Add("X-Signature", signature);
        using var response = await _api.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Only a 400 drops the key. The call still throws below, and the retry that follows issues
        // a fresh key.
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            _hmacKey = null; // a stale key is issued again on the next try
        }

        // Any other refusal, 402 included, throws with the cached key kept.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // A JSON null body throws instead of returning empty credentials.
        var reply = await response.Content.ReadFromJsonAsync<ConnectionApiResponse>(ApiHttpClient.Json, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Empty connect reply");
        // ToUniversalTime treats a value with unspecified kind, such as a timestamp sent without
        // an offset, as local time. Only the srsp and vless blocks are copied; each is null when
        // its block is absent.
        return new ConnectionCredentials
        {
            ExpiresAt = reply.ExpiresAt.ToUniversalTime(),
            Srsp = reply.Srsp is not { } s ? null : new SrspCredentials
            {
                Host = s.Host,
                Port = s.Port,
                Uuid = s.Uuid,
                TransportMode = s.TransportMode,
                ServerName = s.ServerName,
                MasqueradeDomain = s.MasqueradeDomain,
                PublicKey = s.PublicKey,
                RealityPublicKey = s.RealityPublicKey,
                RealityPublicKeyNext = s.RealityPublicKeyNext,
                TlsFingerprint = s.TlsFingerprint,
                AltServers = s.AltServers,
                ChainEgress = s.ChainEgress,
                ChainEgressMode = s.ChainEgressMode,
                ChainEgressPublicKey = s.ChainEgressPublicKey,
                ChainEgressPublicKeyNext = s.ChainEgressPublicKeyNext,
                ChainEgressMasqueradeDomain = s.ChainEgressMasqueradeDomain,
                ChainEgressSni = s.ChainEgressSni,
                Role = s.Role,
                CanonicalSessionEnabled = s.CanonicalSessionEnabled,
            },
            Vless = reply.Vless is not { } v ? null : new VlessCredentials
            {
                Host = v.Host,
                Port = v.Port,
                Uuid = v.Uuid,
                Flow = v.Flow,
                ServerName = v.Sni,
                PublicKey = v.PublicKey,
                ShortId = v.ShortId,
            },
        };
    }

    /// <summary>
    /// No separate refresh route: a refresh is a new signed connect request for the same server.
    /// </summary>
    public Task<ConnectionCredentials> RefreshCredentialsAsync(string serverId, CancellationToken cancellationToken = default) =>
        RequestCredentialsAsync(serverId, cancellationToken);

    /// <summary>
    /// Issues a key ahead of time so the first connect skips that round trip; it does nothing when
    /// a key is already held.
    /// </summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken = default)
    {
        if (_hmacKey is null)
        {
            await IssueKeyAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A body-less POST. The assignment stores the key as a side effect, which is what
    /// RequestCredentialsAsync and WarmUpAsync rely on.
    /// </summary>
    private async Task<HmacKeyResponse> IssueKeyAsync(CancellationToken cancellationToken) =>
        _hmacKey = await SendAsync<HmacKeyResponse>(HttpMethod.Post, ApiEndpoints.MeApi.HmacIssue, null, cancellationToken).ConfigureAwait(false);

    // Account: password, phone, devices

    public Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Put, ApiEndpoints.MeApi.Password, new { current_password = currentPassword, new_password = newPassword }, cancellationToken);

    /// <summary>
    /// GET and DELETE share the Phone route; the HTTP method alone picks the action.
    /// </summary>
    public Task<PhoneStatusDto> GetPhoneAsync(CancellationToken cancellationToken = default) =>
        SendAsync<PhoneStatusDto>(HttpMethod.Get, ApiEndpoints.MeApi.Phone, null, cancellationToken);

    /// <summary>
    /// The number goes in the phone_e164 field, in the "+" and digits form that
    /// PhoneCountries.ComposeFullNumber produces.
    /// </summary>
    public Task StartPhoneVerificationAsync(string phoneE164, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, ApiEndpoints.MeApi.PhoneStart, new { phone_e164 = phoneE164 }, cancellationToken);

    /// <summary>
    /// Sends the number together with the code that the user received.
    /// </summary>
    public Task VerifyPhoneAsync(string phoneE164, string code, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, ApiEndpoints.MeApi.PhoneVerify, new { phone_e164 = phoneE164, code }, cancellationToken);

    public Task DeletePhoneAsync(CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, ApiEndpoints.MeApi.Phone, null, cancellationToken);

    /// <summary>
    /// Reads the "devices" list of the reply; a missing list gives an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<UserDeviceDto>> ListDevicesAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync<ListReply<UserDeviceDto>>(HttpMethod.Get, ApiEndpoints.MeApi.Devices, null, cancellationToken).ConfigureAwait(false)).Devices ?? [];

    /// <summary>
    /// A body-less POST to the per-device revoke route.
    /// </summary>
    public Task RevokeDeviceAsync(string deviceId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, ApiEndpoints.MeApi.DeviceRevoke(deviceId), null, cancellationToken);

    // Family

    public async Task<FamilyAccountDto?> GetFamilyAsync(CancellationToken cancellationToken = default)
    {
        // Calls HttpClient directly, not SendAsync, so a 404 can be read as "no family" before
        // EnsureSuccessAsync would throw.
        using var response = await _api.HttpClient.GetAsync(ApiEndpoints.Family.Root, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null; // no family yet
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // Can still return null when the body is the JSON literal null.
        return await response.Content.ReadFromJsonAsync<FamilyAccountDto>(ApiHttpClient.Json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// maxMembers is sent as max_members, the name field as name.
    /// </summary>
    public Task<FamilyAccountDto> CreateFamilyAsync(string familyName, int maxMembers, CancellationToken cancellationToken = default) =>
        SendAsync<FamilyAccountDto>(HttpMethod.Post, ApiEndpoints.Family.Root, new { name = familyName, max_members = maxMembers }, cancellationToken);

    /// <summary>
    /// A missing "members" list gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<FamilyMemberDto>> ListMembersAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync<ListReply<FamilyMemberDto>>(HttpMethod.Get, ApiEndpoints.Family.Members, null, cancellationToken).ConfigureAwait(false)).Members ?? [];

    /// <summary>
    /// The role travels as a plain string; its allowed values are not checked here.
    /// </summary>
    public Task UpdateMemberRoleAsync(Guid memberId, string role, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Put, ApiEndpoints.Family.MemberRole(memberId), new { role }, cancellationToken);

    public Task RemoveMemberAsync(Guid memberId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, ApiEndpoints.Family.Member(memberId), null, cancellationToken);

    /// <summary>
    /// Returns the server's result for the new invitation, a refused call throws instead.
    /// </summary>
    public Task<CreateFamilyInvitationResultDto> CreateInvitationAsync(string email, string role, CancellationToken cancellationToken = default) =>
        SendAsync<CreateFamilyInvitationResultDto>(HttpMethod.Post, ApiEndpoints.Family.Invitations, new { email, role }, cancellationToken);

    public async Task<IReadOnlyList<FamilyInvitationDto>> ListInvitationsAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync<ListReply<FamilyInvitationDto>>(HttpMethod.Get, ApiEndpoints.Family.Invitations, null, cancellationToken).ConfigureAwait(false)).Invitations ?? [];

    /// <summary>
    /// Accepts an invitation by its token, as opposed to AcceptInvitationByIdAsync below.
    /// </summary>
    public Task AcceptInvitationAsync(string token, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, ApiEndpoints.Family.InvitationsAccept, new { token }, cancellationToken);

    /// <summary>
    /// Uses the same "invitations" property as ListInvitationsAsync, read into a different DTO
    /// type.
    /// </summary>
    public async Task<IReadOnlyList<MyFamilyInvitationDto>> ListMyInvitationsAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync<ListReply<MyFamilyInvitationDto>>(HttpMethod.Get, ApiEndpoints.Family.InvitationsMine, null, cancellationToken).ConfigureAwait(false)).Invitations ?? [];

    /// <summary>
    /// Accepts by id with no body; the id is part of the route.
    /// </summary>
    public Task AcceptInvitationByIdAsync(Guid invitationId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, ApiEndpoints.Family.InvitationAccept(invitationId), null, cancellationToken);

    // Parental controls

    public async Task<IReadOnlyList<ParentalProfileDto>> ListProfilesAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync<ListReply<ParentalProfileDto>>(HttpMethod.Get, ApiEndpoints.Parental.Profiles, null, cancellationToken).ConfigureAwait(false)).Profiles ?? [];

    /// <summary>
    /// The description may be null and is sent in the body as it is.
    /// </summary>
    public Task<ParentalProfileDto> CreateProfileAsync(string name, string? description = null, CancellationToken cancellationToken = default) =>
        SendAsync<ParentalProfileDto>(HttpMethod.Post, ApiEndpoints.Parental.Profiles, new { name, description }, cancellationToken);

    /// <summary>
    /// The rules are chosen by a profile id carried in the query route.
    /// </summary>
    public async Task<IReadOnlyList<ParentalRuleDto>> ListRulesAsync(Guid profileId, CancellationToken cancellationToken = default) =>
        (await SendAsync<ListReply<ParentalRuleDto>>(HttpMethod.Get, ApiEndpoints.Parental.RulesQuery(profileId), null, cancellationToken).ConfigureAwait(false)).Rules ?? [];

    /// <summary>
    /// The body pairs profileId with the rule type, target and priority in snake_case fields.
    /// </summary>
    public Task AddRuleAsync(Guid profileId, string ruleType, string target, int priority, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, ApiEndpoints.Parental.Rules, new { profile_id = profileId, rule_type = ruleType, target, priority }, cancellationToken);

    public Task DeleteRuleAsync(Guid ruleId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, ApiEndpoints.Parental.Rule(ruleId), null, cancellationToken);

    /// <summary>
    /// Assigning is a POST with the user in the body; UnassignProfileAsync instead puts both ids in
    /// the route.
    /// </summary>
    public Task AssignProfileAsync(Guid profileId, Guid userId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, ApiEndpoints.Parental.ProfileAssign(profileId), new { user_id = userId }, cancellationToken);

    public Task UnassignProfileAsync(Guid profileId, Guid userId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, ApiEndpoints.Parental.ProfileAssignUser(profileId, userId), null, cancellationToken);

    // Preferences

    public async Task<bool> GetAdblockEnabledAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync<ToggleReply>(HttpMethod.Get, ApiEndpoints.MeApi.Adblock, null, cancellationToken).ConfigureAwait(false)).Enabled;

    /// <summary>
    /// GET and PUT share the route; the body is {"enabled": ...}.
    /// </summary>
    public Task SetAdblockEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Put, ApiEndpoints.MeApi.Adblock, new { enabled }, cancellationToken);

    /// <summary>
    /// Reads the same ToggleReply shape as the ad-block flag.
    /// </summary>
    public async Task<bool> GetDnsShieldEnabledAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync<ToggleReply>(HttpMethod.Get, ApiEndpoints.MeApi.DnsShield, null, cancellationToken).ConfigureAwait(false)).Enabled;

    public Task SetDnsShieldEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Put, ApiEndpoints.MeApi.DnsShield, new { enabled }, cancellationToken);

    // Split traffic, boost, telemetry

    public Task<SplitTrafficConfigResponse> GetSplitTrafficConfigAsync(CancellationToken cancellationToken = default) =>
        SendAsync<SplitTrafficConfigResponse>(HttpMethod.Get, ApiEndpoints.MeApi.SplitTrafficConfig, null, cancellationToken);

    /// <summary>
    /// The request type carries only server ids and the enabled flag, so saving cannot change the
    /// domain lists that the GET returns.
    /// </summary>
    public Task SaveSplitTrafficConfigAsync(SplitTrafficConfigRequest config, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Put, ApiEndpoints.MeApi.SplitTrafficConfig, config, cancellationToken);

    /// <summary>
    /// The list is wrapped in a "measurements" field rather than sent as a bare array.
    /// </summary>
    public Task IngestBoostMeasurementsAsync(IReadOnlyList<BoostMeasurementItemDto> measurements, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, ApiEndpoints.Boost.MeasureIngest, new { measurements }, cancellationToken);

    /// <summary>
    /// targetDomains is a single string, possibly null, sent as target_domains.
    /// </summary>
    public Task<BoostMeasureResponse> MeasureBoostAsync(string? targetDomains, CancellationToken cancellationToken = default) =>
        SendAsync<BoostMeasureResponse>(HttpMethod.Post, ApiEndpoints.Boost.Measure, new { target_domains = targetDomains }, cancellationToken);

    /// <summary>
    /// Both arguments go into one snake_case body for a POST.
    /// </summary>
    public Task<BoostAiRouteResponse> GetBoostAiRouteAsync(string? targetApps, bool preferLowestPing, CancellationToken cancellationToken = default) =>
        SendAsync<BoostAiRouteResponse>(HttpMethod.Post, ApiEndpoints.Boost.AiRoute, new { target_apps = targetApps, prefer_lowest_ping = preferLowestPing }, cancellationToken);

    /// <summary>
    /// Byte counts are sent as 64-bit integers.
    /// </summary>
    public Task ReportTrafficAsync(long bytesUp, long bytesDown, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, ApiEndpoints.Telemetry.Ingest, new TrafficTelemetryIngestDto { BytesUp = bytesUp, BytesDown = bytesDown }, cancellationToken);

    // Transport

    private async Task<T> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        // The response is disposed once the body has been read.
        using var response = await SendCoreAsync(method, route, body, cancellationToken).ConfigureAwait(false);
        // A JSON null reply throws, naming the route, so callers never see a null T.
        return await response.Content.ReadFromJsonAsync<T>(ApiHttpClient.Json, cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException($"Empty reply from {route}");
    }

    /// <summary>
    /// For calls whose reply body is ignored; the status is still checked before the response is
    /// disposed.
    /// </summary>
    private async Task SendAsync(HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        using var response = await SendCoreAsync(method, route, body, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Serializes, sends and checks status; on success the caller owns and must dispose the
    /// returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        // Serializing with body.GetType() writes anonymous-object fields; a null body sends no
        // content.
        using var request = new HttpRequestMessage(method, route)
        {
            Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: ApiHttpClient.Json),
        };
        // Network failures and cancellation throw from here, with no response to dispose.
        var response = await _api.HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        try
        {
            // A refused reply throws from EnsureSuccessAsync; the catch disposes the response
            // first so it is not left open.
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Throws for a refused call, with the status code and the error body's "code: message".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The detail stays empty when the body is not JSON or has neither field.
        var detail = string.Empty;
        try
        {
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // Only string-valued "code" and "message" are kept, joined by ": ". For example, a 402
            // with {"code":"plan","message":"Upgrade"} gives "402 Payment Required - plan:
            // Upgrade".
            detail = string.Join(": ", new[] { "code", "message" }
                .Select(name => json.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null)
                .Where(v => !string.IsNullOrWhiteSpace(v)));
        }
        catch (JsonException)
        {
        }

        // The status code is set on the exception so callers can branch on it, for example on 402.
        throw new HttpRequestException(
            $"{(int)response.StatusCode} {response.ReasonPhrase}{(detail.Length > 0 ? " - " + detail : string.Empty)}",
            null,
            response.StatusCode);
    }

    /// <summary>
    /// The list replies: {"devices": [...]}, {"members": [...]}, {"invitations": [...]} and so on.
    /// </summary>
    private sealed class ListReply<T>
    {
        /// <summary>
        /// Each list endpoint fills one of these properties, and the others stay null.
        /// </summary>
        public List<T>? Devices { get; init; }
        public List<T>? Members { get; init; }
        public List<T>? Invitations { get; init; }
        public List<T>? Profiles { get; init; }
        public List<T>? Rules { get; init; }
    }

    /// <summary>
    /// The reply shape of the two toggle preferences.
    /// </summary>
    private sealed record ToggleReply(bool Enabled);
}

/// <summary>
/// The server-list reply; RefreshServersAsync treats a missing "servers" array as empty.
/// </summary>
internal sealed class ServersApiResponse
{
    [JsonPropertyName("servers")]
    public List<ServerDto> Servers { get; init; }
}

/// <summary>
/// The connect reply. RequestCredentialsAsync reads expires_at, srsp and vless; preferred_protocol,
/// hysteria2 and tuic are deserialized but not copied.
/// </summary>
internal sealed class ConnectionApiResponse
{
    [JsonPropertyName("expires_at")]
    public DateTime ExpiresAt { get; init; }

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

/// <summary>
/// The hysteria2 block, parsed but not used by RequestCredentialsAsync.
/// </summary>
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

    [JsonPropertyName("obfs")]
    public string Obfs { get; init; }

    [JsonPropertyName("obfs_password")]
    public string ObfsPassword { get; init; }
}

/// <summary>
/// The tuic block, parsed but not used by RequestCredentialsAsync.
/// </summary>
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

/// <summary>
/// The vless block, copied into VlessCredentials when present.
/// </summary>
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

    /// <summary>
    /// Copied into VlessCredentials.ServerName.
    /// </summary>
    [JsonPropertyName("sni")]
    public string Sni { get; init; }

    [JsonPropertyName("public_key")]
    public string PublicKey { get; init; }

    [JsonPropertyName("short_id")]
    public string ShortId { get; init; }
}

/// <summary>
/// One server of the server-list reply; status and protocols arrive as lowercase names
/// ("online", "srsp").
/// </summary>
internal sealed class ServerDto
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("location")]
    public string Location { get; init; } = string.Empty;

    [JsonPropertyName("country_code")]
    public string CountryCode { get; init; } = string.Empty;

    [JsonPropertyName("endpoint")]
    public string Endpoint { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("priority")]
    public int Priority { get; init; }

    /// <summary>
    /// Parsed case-insensitively into VpnServerStatus by ToEntity; anything else becomes Unknown.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; }

    /// <summary>
    /// Nullable so a missing load stays null instead of reading as 0.
    /// </summary>
    [JsonPropertyName("load_percentage")]
    public int? LoadPercentage { get; init; }

    [JsonPropertyName("active_users")]
    public int? ActiveUsers { get; init; }

    /// <summary>
    /// Names that do not parse as VpnProtocol are dropped by ToEntity.
    /// </summary>
    [JsonPropertyName("protocols")]
    public List<string> Protocols { get; init; }

    /// <summary>
    /// Blank values become null in ToEntity.
    /// </summary>
    [JsonPropertyName("egress_country_code")]
    public string EgressCountryCode { get; init; }
}

/// <summary>
/// SRSP block of the connection reply; the fields of SrspCredentials in snake_case.
/// </summary>
internal sealed class SrspDto
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("uuid")]
    public string Uuid { get; init; } = string.Empty;

    [JsonPropertyName("transport_mode")]
    public string TransportMode { get; init; }

    [JsonPropertyName("server_name")]
    public string ServerName { get; init; }

    [JsonPropertyName("masquerade_domain")]
    public string MasqueradeDomain { get; init; }

    [JsonPropertyName("public_key")]
    public string PublicKey { get; init; }

    [JsonPropertyName("reality_public_key")]
    public string RealityPublicKey { get; init; }

    /// <summary>
    /// Each field is copied one-to-one into SrspCredentials.
    /// </summary>
    [JsonPropertyName("reality_public_key_next")]
    public string RealityPublicKeyNext { get; init; }

    [JsonPropertyName("tls_fingerprint")]
    public string TlsFingerprint { get; init; }

    /// <summary>
    /// Passed through as the same list object.
    /// </summary>
    [JsonPropertyName("alt_servers")]
    public List<string> AltServers { get; init; }

    [JsonPropertyName("chain_egress")]
    public string ChainEgress { get; init; }

    [JsonPropertyName("chain_egress_mode")]
    public string ChainEgressMode { get; init; }

    [JsonPropertyName("chain_egress_public_key")]
    public string ChainEgressPublicKey { get; init; }

    [JsonPropertyName("chain_egress_public_key_next")]
    public string ChainEgressPublicKeyNext { get; init; }

    [JsonPropertyName("chain_egress_masquerade_domain")]
    public string ChainEgressMasqueradeDomain { get; init; }

    [JsonPropertyName("chain_egress_sni")]
    public string ChainEgressSni { get; init; }

    [JsonPropertyName("role")]
    public string Role { get; init; }

    /// <summary>
    /// Nullable, so an absent flag stays null rather than false.
    /// </summary>
    [JsonPropertyName("canonical_session_enabled")]
    public bool? CanonicalSessionEnabled { get; init; }
}

/// <summary>
/// Reply of the key-issue route, cached as _hmacKey.
/// </summary>
internal sealed class HmacKeyResponse
{
    /// <summary>
    /// Sent back as the X-Key-Id header.
    /// </summary>
    [JsonPropertyName("key_id")]
    public string KeyId { get; init; }

    /// <summary>
    /// Used as the HMAC key through its UTF-8 bytes.
    /// </summary>
    [JsonPropertyName("hmac_key")]
    public string Key { get; init; }
}

/// <summary>
/// Both a "token" and an "access_token" field are mapped.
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

/// <summary>
/// Start reply of a native sign-in flow, with snake_case names.
/// </summary>
internal sealed class GoogleNativeStartResponse
{
    [JsonPropertyName("url")]
    public string Url { get; init; }

    [JsonPropertyName("flow_id")]
    public string FlowId { get; init; }

    /// <summary>
    /// The poll interval, in milliseconds.
    /// </summary>
    [JsonPropertyName("poll_interval_ms")]
    public int PollIntervalMs { get; init; }
}

/// <summary>
/// Start reply of a second native sign-in flow; unlike the other DTOs, its JSON names are
/// camelCase.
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
/// Poll reply of that camelCase flow.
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

/// <summary>
/// Poll reply of the snake_case flow; on failure it carries error_code instead of tokens.
/// </summary>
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

/// <summary>
/// Options with default values for the timeout, in seconds, and the retry count.
/// </summary>
public sealed class VpnApiOptions
{
    public string BaseUrl { get; set; } = "https://api.vpn-service.example";
    public string DesktopClientSecret { get; set; }
    /// <summary>
    /// Defaults to 30 seconds.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    /// <summary>
    /// Defaults to 3.
    /// </summary>
    public int RetryCount { get; set; } = 3;
}

/// <summary>Thrown when the API requires two-factor authentication.</summary>
public sealed class TwoFactorRequiredException : Exception
{
    /// <summary>
    /// Always carries the same fixed message.
    /// </summary>
    public TwoFactorRequiredException() : base("Two-factor authentication required")
    {
    }
}

/// <summary>
/// Results default to an empty array, so a reply without "results" reads as empty, not null.
/// </summary>
public sealed class BoostMeasureResponse
{
    [JsonPropertyName("results")]
    public IReadOnlyList<BoostMeasureResult> Results { get; init; } = Array.Empty<BoostMeasureResult>();

    [JsonPropertyName("cached")]
    public bool Cached { get; init; }

    /// <summary>
    /// The cache_ttl value as the server sends it.
    /// </summary>
    [JsonPropertyName("cache_ttl")]
    public long CacheTtl { get; init; }
}

public sealed class BoostMeasureResult
{
    [JsonPropertyName("server_id")]
    public string ServerId { get; init; } = string.Empty;

    /// <summary>
    /// Latency and jitter are in milliseconds, as doubles.
    /// </summary>
    [JsonPropertyName("latency_ms")]
    public double LatencyMs { get; init; }

    [JsonPropertyName("jitter_ms")]
    public double JitterMs { get; init; }

    [JsonPropertyName("loss_pct")]
    public double LossPct { get; init; }

    /// <summary>
    /// The timestamp as the server sends it, a 64-bit integer.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; init; }
}

public sealed class BoostRouteStepResponse
{
    [JsonPropertyName("server_id")]
    public string ServerId { get; init; } = string.Empty;

    [JsonPropertyName("protocol")]
    public string Protocol { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "GamingStrict" when the reply omits route_profile.
    /// </summary>
    [JsonPropertyName("route_profile")]
    public string RouteProfile { get; init; } = "GamingStrict";
}

public sealed class BoostAiRouteResponse
{
    [JsonPropertyName("server_id")]
    public string ServerId { get; init; } = string.Empty;

    /// <summary>
    /// Null when the reply has no "primary" block.
    /// </summary>
    [JsonPropertyName("primary")]
    public BoostRouteStepResponse Primary { get; init; }

    /// <summary>
    /// Null, not empty, when fallback_chain is absent.
    /// </summary>
    [JsonPropertyName("fallback_chain")]
    public IReadOnlyList<BoostRouteStepResponse> FallbackChain { get; init; }

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// Kept as raw JSON; when absent it stays the default element, whose ValueKind is Undefined.
    /// </summary>
    [JsonPropertyName("metrics")]
    public JsonElement Metrics { get; init; }
}

/// <summary>
/// Reply of the split-traffic GET; the domain lists default to empty arrays.
/// </summary>
public sealed class SplitTrafficConfigResponse
{
    [JsonPropertyName("discord_server_id")]
    public string DiscordServerId { get; init; }

    [JsonPropertyName("games_server_id")]
    public string GamesServerId { get; init; }

    [JsonPropertyName("streaming_server_id")]
    public string StreamingServerId { get; init; }

    [JsonPropertyName("social_server_id")]
    public string SocialServerId { get; init; }

    [JsonPropertyName("default_server_id")]
    public string DefaultServerId { get; init; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    /// <summary>
    /// gaming_domains and games_domains are separate fields, each mapped separately.
    /// </summary>
    [JsonPropertyName("gaming_domains")]
    public IReadOnlyList<string> GamingDomains { get; init; } = Array.Empty<string>();

    [JsonPropertyName("games_domains")]
    public IReadOnlyList<string> GamesDomains { get; init; } = Array.Empty<string>();

    [JsonPropertyName("streaming_domains")]
    public IReadOnlyList<string> StreamingDomains { get; init; } = Array.Empty<string>();

    [JsonPropertyName("social_domains")]
    public IReadOnlyList<string> SocialDomains { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Body of the split-traffic PUT: server ids and the flag only.
/// </summary>
public sealed class SplitTrafficConfigRequest
{
    [JsonPropertyName("discord_server_id")]
    public string DiscordServerId { get; init; }

    [JsonPropertyName("games_server_id")]
    public string GamesServerId { get; init; }

    [JsonPropertyName("streaming_server_id")]
    public string StreamingServerId { get; init; }

    [JsonPropertyName("social_server_id")]
    public string SocialServerId { get; init; }

    [JsonPropertyName("default_server_id")]
    public string DefaultServerId { get; init; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }
}

/// <summary>
/// Body of the traffic telemetry POST, with the up and down byte counts.
/// </summary>
internal sealed class TrafficTelemetryIngestDto
{
    [JsonPropertyName("bytes_up")]
    public long BytesUp { get; init; }

    [JsonPropertyName("bytes_down")]
    public long BytesDown { get; init; }
}
