using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace TelroRex.Core.Infrastructure.Windows;

/// <summary>
/// DNS Guard redirect result.
/// </summary>
/// <param name="Adapters">Redirected adapter descriptions.</param>
/// <param name="Rejections">Rejected adapter observations.</param>
public sealed record DnsGuardRedirectResult(
    IReadOnlyList<string> Adapters,
    IReadOnlyList<string> Rejections
);

/// <summary>
/// Snapshot of an adapter's description, type and IPv4 state.
/// </summary>
internal sealed record AdapterSnapshot(
    string Description,
    NetworkInterfaceType Type,
    bool HasIpv4,
    bool HasIpv4DefaultGateway
);
