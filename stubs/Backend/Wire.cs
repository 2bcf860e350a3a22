// Stand-in for the product's backend API: its own small wire records (it does not reference Core).
// A billing stand-in: every account answers unpaid unless a test's in-process SetPlan call sets a plan.
// JSON names are the snake_case of the property names (the API's naming policy), except the records
// marked camelCase below, which the website (/api/download) and support-notification routes use.
using System.Text.Json;

namespace TelroRex.Stubs.Backend;

public sealed record ServerRow(
    string Id, string Name, string Location, string CountryCode, string Endpoint, int Port, int Priority,
    string Status, int? LoadPercentage, int? ActiveUsers, string[] Protocols, string? EgressCountryCode);

public sealed record ReleaseRow(string Name, string Slug, DateOnly ReleasedOn, string? BackgroundImage);

public sealed record ServersReply(IReadOnlyList<ServerRow> Servers);

public sealed record ErrorReply(string Code, string Message);

public sealed record SignInRequest(
    string? Email, string? Phone, string? Code, string? Lang, bool RememberMe, string? DeviceId,
    string? DeviceName, string? OsName, string? DeviceClass, string? FlowId, string? RefreshToken);

public sealed record CodeSentReply(bool Sent, int ResendCooldownSeconds);

public sealed record LoginReply(string Token, string AccessToken, string RefreshToken);

public sealed record GoogleStartReply(string Url, string FlowId, int PollIntervalMs);

public sealed record GooglePollReply(
    string Status, string? AccessToken = null, string? RefreshToken = null, string? Email = null, string? ErrorCode = null);

public sealed record SubscriptionReply(
    string PlanType, string PlanName, string PlanSku, string Status, DateTime StartDate, DateTime EndDate,
    int RemainingDays, string Email, int MaxConnections, int ServerAccessLevel, bool PrioritySupport);

public sealed record HmacReply(string KeyId, string HmacKey);

public sealed record ConnectRequest(string? ServerId, string? Protocol, string? Mode);

public sealed record SrspBlock(string Host, int Port, string Uuid, string TransportMode, string ServerName, string MasqueradeDomain);

public sealed record ConnectReply(DateTime ExpiresAt, string PreferredProtocol, SrspBlock Srsp);

public sealed record PhoneRequest(string? PhoneE164, string? Code);

public sealed record PhoneReply(string? PhoneE164, bool Verified);

public sealed record DeviceRow(
    string DeviceId, string DeviceName, string OsName, string DeviceClass, string LocationLabel,
    DateTime LastSeenAt, int ActiveSessionCount, bool IsCurrentDevice);

public sealed record DevicesReply(IReadOnlyList<DeviceRow> Devices);

public sealed record FamilyRequest(string? Name, int MaxMembers);

public sealed record FamilyReply(Guid Id, string Name, int MaxMembers, Guid OwnerUserId, int MemberCount, DateTime CreatedAt);

public sealed record MemberRow(Guid Id, Guid UserId, string Email, string Role, DateTime JoinedAt);

public sealed record MembersReply(IReadOnlyList<MemberRow> Members);

public sealed record InvitationRequest(string? Email, string? Role, string? Token);

public sealed record InvitationRow(Guid Id, string Email, string Role, string Status, DateTime ExpiresAt, DateTime CreatedAt);

public sealed record InvitationsReply(IReadOnlyList<InvitationRow> Invitations);

public sealed record InvitationCreatedReply(Guid Id, string Token, string Email, string Role, DateTime ExpiresAt);

public sealed record ProfileRequest(string? Name, string? Description);

public sealed record ProfileRow(Guid Id, string Name, string? Description, IReadOnlyList<Guid> AssignedUserIds, DateTime CreatedAt);

public sealed record ProfilesReply(IReadOnlyList<ProfileRow> Profiles);

public sealed record RuleRequest(Guid ProfileId, string? RuleType, string? Target, int Priority);

public sealed record RuleRow(Guid Id, Guid ProfileId, string RuleType, string Target, int Priority, DateTime CreatedAt);

public sealed record RulesReply(IReadOnlyList<RuleRow> Rules);

public sealed record AssignRequest(Guid UserId);

public sealed record ToggleReply(bool Enabled);

public sealed record SplitConfig(
    string? DiscordServerId, string? GamesServerId, string? StreamingServerId, string? SocialServerId,
    string? DefaultServerId, bool Enabled);

public sealed record BoostMeasureRequest(string? TargetDomains);

public sealed record BoostResult(string ServerId, double LatencyMs, double JitterMs, double LossPct, long Timestamp);

public sealed record BoostMeasureReply(IReadOnlyList<BoostResult> Results, bool Cached, long CacheTtl);

public sealed record BoostIngestRequest(IReadOnlyList<BoostResult>? Measurements);

public sealed record AcceptedReply(int Accepted);

public sealed record AiRouteRequest(string? TargetApps, bool PreferLowestPing);

public sealed record RouteStep(string ServerId, string Protocol, string RouteProfile);

public sealed record AiRouteReply(string ServerId, RouteStep Primary, IReadOnlyList<RouteStep> FallbackChain, string Reason, object Metrics);

public sealed record TrafficIngest(long BytesUp, long BytesDown);

public sealed record SupportNote(Guid Id, string Title, string Body, JsonElement? Data, DateTimeOffset CreatedAt);

public sealed record SupportNotesReply(IReadOnlyList<SupportNote> Notifications);

public sealed record DownloadReply(string Version, string DownloadUrl, string Sha256, long FileSize, string ReleaseNotes);
