/*
 * Lists the game routing profiles: None and one named profile.
 */
namespace TelroRex.Core.Application.Ports;

public enum GameRoutingProfile
{
    None,
    Marathon,
}
