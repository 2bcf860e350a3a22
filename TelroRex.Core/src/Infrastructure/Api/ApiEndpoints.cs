/*
 * Collects the relative API paths the client calls, grouped by area in nested internal classes.
 * Fixed routes are constants. Routes that embed an id are built by small methods: Guid ids use the
 * D format, giving lowercase hyphenated hex, and a free-text device id is percent-escaped.
 */
namespace TelroRex.Core.Infrastructure.Api;

public static class ApiEndpoints
{
    internal static class MeApi
    {
        public const string Servers = "/me/servers";
        public const string Subscription = "/me/subscription";
        public const string ReportError = "/me/report-error";
        public const string AnalyticsCollection = "/me/analytics-collection";
        public const string AnalyticsDomains = "/me/analytics-domains";
        public const string SplitTrafficConfig = "/me/split-traffic";
        public const string HmacIssue = "/me/hmac-issue";
        public const string Devices = "/me/devices";
        public const string Adblock = "/me/adblock";
        public const string DnsShield = "/me/dns-shield";
        public const string Password = "/me/password";
        public const string Phone = "/me/phone";
        public const string PhoneStart = "/me/phone/start";
        public const string PhoneVerify = "/me/phone/verify";
        public const string DeviceRevokeOthers = "/me/devices/revoke-others";

        /// <summary>
        /// EscapeDataString percent-encodes reserved characters, so an id that contains a slash
        /// stays one path segment; for example "a/b" becomes "a%2Fb", giving
        /// "/me/devices/a%2Fb/revoke".
        /// </summary>
        public static string DeviceRevoke(string deviceId) =>
            "/me/devices/" + Uri.EscapeDataString(deviceId) + "/revoke";
    }

    internal static class Family
    {
        public const string Root = "/family";
        public const string Members = "/family/members";
        public const string Invitations = "/family/invitations";
        public const string InvitationsMine = "/family/invitations/mine";
        public const string InvitationsAccept = "/family/invitations/accept";

        /// <summary>
        /// The D format gives 36 characters, 32 hex digits in hyphenated groups, with no braces.
        /// Member below is the same path without the /role suffix.
        /// </summary>
        public static string MemberRole(Guid memberId) => $"/family/members/{memberId:D}/role";

        public static string Member(Guid memberId) => $"/family/members/{memberId:D}";

        public static string InvitationAccept(Guid invitationId) => $"/family/invitations/{invitationId:D}/accept";
    }

    internal static class Parental
    {
        public const string Profiles = "/parental/profiles";
        public const string Rules = "/parental/rules";

        /// <summary>
        /// Here the id goes into a query string on the Rules collection instead of a path segment,
        /// and it needs no escaping because D-format Guids hold only hex digits and hyphens.
        /// </summary>
        public static string RulesQuery(Guid profileId) => $"/parental/rules?profile_id={profileId:D}";

        public static string Rule(Guid ruleId) => $"/parental/rules/{ruleId:D}";

        public static string ProfileAssign(Guid profileId) => $"/parental/profiles/{profileId:D}/assign";

        /// <summary>
        /// The profile id comes first and the user id second, and both are Guids, so swapped
        /// arguments still build a well-formed path.
        /// </summary>
        public static string ProfileAssignUser(Guid profileId, Guid userId) =>
            $"/parental/profiles/{profileId:D}/assign/{userId:D}";
    }

    internal static class Auth
    {
        public const string SendCode = "/auth/send-code";
        public const string VerifyCode = "/api/auth/verify-code";
        public const string GoogleNativeStart = "/auth/google/native/start";
        public const string GoogleNativePoll = "/auth/google/native/poll";
        /// <summary>
        /// The trailing slash means a segment can be appended by plain concatenation with no extra
        /// separator.
        /// </summary>
        public const string SrsIdNativeStart = "/api/auth/srs-id/native/start/";
        public const string SrsIdNativePoll = "/api/auth/srs-id/native/poll/";
        public const string TelegramStart = "/auth/telegram/start";
        public const string TelegramVerify = "/auth/telegram/verify";
        public const string Refresh = "/api/auth/refresh";
        public const string Revoke = "/auth/revoke";
        public const string RevokeAll = "/auth/revoke-all";
    }

    internal static class Boost
    {
        public const string Measure = "/boost/measure";
        public const string MeasureIngest = "/boost/measure/ingest";
        public const string AiRoute = "/boost/ai-route";
    }

    internal static class Connect
    {
        /// <summary>
        /// The two forms of the connect route differ only by the /api prefix.
        /// </summary>
        public const string Request = "/api/connect";
        public const string RequestSigningPath = "/connect";
    }

    internal static class Telemetry
    {
        /// <summary>
        /// Ingest ends with a slash, and the other telemetry paths extend it; for example, Ingest +
        /// "connection" equals ConnectionAttempt.
        /// </summary>
        public const string Ingest = "/api/telemetry/";
        public const string ConnectionAttempt = "/api/telemetry/connection";
        public const string Incident = "/api/telemetry/incident";
        public const string NetworkKey = "/api/telemetry/network-key";
    }

    internal static class UpdateCheck
    {
        public const string Check = "/updates/check";
    }
}
