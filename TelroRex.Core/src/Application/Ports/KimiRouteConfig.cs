/*
 * Immutable record holding a required outbound tag and an optional dedicated server with its
 * credentials.
 */
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports {
    public sealed record KimiRouteConfig {
        public required string OutboundTag { get; init; }
        public VpnServerEntity? DedicatedServer { get; init; }
        public ConnectionCredentials? DedicatedCredentials { get; init; }
        /// <summary>
        /// True only if both are set and the tag matches "kimi-proxy" ignoring case, so
        /// "KIMI-PROXY" qualifies but missing credentials give false.
        /// </summary>
        public bool UsesDedicatedOutbound => DedicatedServer is not null && DedicatedCredentials is not null && string.Equals(OutboundTag, "kimi-proxy", StringComparison.OrdinalIgnoreCase);
    }
}
