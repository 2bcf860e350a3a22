/*
 * Lists the lifecycle states of direct mode, including a faulted state.
 */
namespace TelroRex.Core.Application.Ports;

public enum DirectModeState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Faulted
}
