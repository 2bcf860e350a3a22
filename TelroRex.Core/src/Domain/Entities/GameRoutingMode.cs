/*
 * Modes for routing game traffic: automatic, direct, or through a server.
 */
namespace TelroRex.Core.Domain.Entities;

public enum GameRoutingMode
{
    Auto,
    Direct,
    Server
}
