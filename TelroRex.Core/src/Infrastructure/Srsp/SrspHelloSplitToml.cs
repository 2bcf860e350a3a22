using TelroRex.Core.Application.Ports;
using Tomlyn.Model;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// TLS ClientHello splitting for the daemon's upstream handshakes; written only when the backend's
/// remote config turns it on.
/// </summary>
internal static class SrspHelloSplitToml
{
    internal static void Apply(TomlTable table, SrspTomlInputs inputs)
    {
        if (!inputs.LegacyDaemonCompatibility && inputs.SmartModeRemoteConfig?.HelloSplitEnabled == true)
        {
            table["tls_hello_split"] = true;
        }
    }
}
