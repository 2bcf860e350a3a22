/*
 * Renders SRSP TOML for a fixed Stockholm server in proxy mode with mixed inbound port 1090, then
 * parses the text back with Tomlyn so the assertions read keys instead of matching text. The two
 * tests differ only in their credentials: Reality mode with a public key, and no mode or key at
 * all.
 */
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Infrastructure.Srsp;
using Tomlyn;
using Tomlyn.Model;

namespace TelroRex.Tests;

public class SrspTomlWriterTests
{
    [Fact]
    public void Render_gives_toml_with_the_server_ports_and_mode()
    {
        var table = Render(new SrspCredentials
        {
            Host = "127.0.0.1", Port = 8443, Uuid = "11111111-2222-3333-4444-555555555555",
            TransportMode = "reality", MasqueradeDomain = "www.example.com", RealityPublicKey = new string('a', 64),
        });

        // Mixed inbound port 1090 is bound on loopback.
        Assert.Equal("127.0.0.1:1090", table["mixed_listen"]);
        // The upstreams are a TOML table array, and the single server is its first entry.
        var upstream = (TomlTable)((TomlTableArray)table["upstreams"])[0];
        Assert.Equal("127.0.0.1:8443", upstream["server"]);
        Assert.Equal("reality", upstream["mode"]);
        Assert.Equal("www.example.com", upstream["sni"]);
        var routing = (TomlTable)table["routing"];
        // Under the ProxyOnlyList policy, the default routing action is direct.
        Assert.Equal("direct", ((TomlTable)routing["default_action"])["kind"]);
        // TUN and a loopback DNS listener on port 53 are rendered on even though the connection
        // mode is Proxy.
        Assert.Equal(true, ((TomlTable)table["tun"])["enabled"]);
        Assert.Equal("127.0.0.1:53", ((TomlTable)table["dns"])["listen"]);
    }

    [Fact]
    public void Standard_mode_without_a_reality_key_verifies_the_server_certificate()
    {
        // Neither TransportMode nor RealityPublicKey is set here.
        var table = Render(new SrspCredentials
        {
            Host = "127.0.0.1", Port = 8443, Uuid = "11111111-2222-3333-4444-555555555555", MasqueradeDomain = "www.example.com",
        });

        var upstream = (TomlTable)((TomlTableArray)table["upstreams"])[0];
        Assert.Equal("standard", upstream["mode"]);
        Assert.Equal(true, upstream["verify_cert"]);
    }

    /// <summary>
    /// Every test renders through this one input set, varying only the SRSP credentials. The
    /// null-forgiving operator treats the parsed table as present.
    /// </summary>
    private static TomlTable Render(SrspCredentials srsp) => TomlSerializer.Deserialize<TomlTable>(SrspTomlWriter.Render(new SrspTomlInputs
    {
        Server = new VpnServerEntity
        {
            Id = "se-1", Name = "Stockholm", Location = "Stockholm, Sweden", CountryCode = "SE",
            Endpoint = "127.0.0.1", Status = VpnServerStatus.Online, SupportedProtocols = [VpnProtocol.Srsp],
        },
        Credentials = new ConnectionCredentials { ExpiresAt = DateTime.UtcNow.AddHours(1), Srsp = srsp },
        ConnectionMode = ConnectionMode.Proxy,
        ProxyModePolicy = ProxyModePolicy.ProxyOnlyList,
        MixedInboundPort = 1090,
    }))!;
}
