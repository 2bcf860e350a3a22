/*
 * Lists the three named profiles that direct mode can run with.
 */
namespace TelroRex.Core.Application.Ports;

public enum DirectProfile
{
    Gentle,
    Balanced,
    Compatibility
}
