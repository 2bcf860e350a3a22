/*
 * Kinds of network change passed to NotifyNetworkEnvironmentChanged, which defaults to Unknown.
 */
namespace TelroRex.Core.Application.Ports;

public enum NetworkEnvironmentChangeKind
{
    Unknown,
    AddressChanged,
    ResumeFromSleep,
    AdapterChanged,
}
