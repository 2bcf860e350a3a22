/*
 * Defines the client preferences that can be read and written: kill switch and auto-connect
 * toggles, per-service proxy flags, proxy and connection modes, boost and route settings, and
 * remote Smart Mode config. A separate Save call is part of the contract.
 */
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Abstract non-sensitive client preferences.
/// </summary>
public interface IUserSettingsProvider
{
    bool KillSwitchEnabled { get; set; }
    bool AutoConnectOnUntrustedWifi { get; set; }
    bool AutoConnectOnStartup { get; set; }
    /// <summary>
    /// May be null, so callers must handle the case where no server is remembered.
    /// </summary>
    string? LastSelectedServerId { get; set; }
    bool ProxyYouTube { get; set; }
    bool ProxyTwitch { get; set; }
    bool ProxySteam { get; set; }
    bool ProxyBattleNet { get; set; }
    ProxyModePolicy ProxyModePolicy { get; set; }
    ConnectionMode ConnectionMode { get; set; }
    IReadOnlyList<string> ProxyDomains { get; set; }
    GameBoostSettings GameBoost { get; set; }
    GameBoostRuntimeState GameBoostRuntimeState { get; set; }
    ShoppingBoostSettings ShoppingBoost { get; set; }
    KimiRouteSettings KimiRoute { get; set; }
    bool SessionRotation { get; set; }
    bool StableConnection { get; set; }
    bool AdblockEnabled { get; set; }
    bool DnsShieldEnabled { get; set; }
    SmartModeRemoteConfig SmartModeRemoteConfig { get; set; }

    void Save();

    /// <summary>
    /// Raised when the GameBoost runtime state changes.
    /// </summary>
    event EventHandler? GameBoostRuntimeStateChanged
    {
        // These default accessors discard every subscription, so an implementation that does not
        // override this event never notifies its handlers.
        add { }
        remove { }
    }
}
