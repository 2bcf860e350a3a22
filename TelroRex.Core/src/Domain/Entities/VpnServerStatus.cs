/*
 * The members have explicit values, so stored or sent numbers stay fixed even if the members are
 * reordered.
 */
namespace TelroRex.Core.Domain.Entities;

public enum VpnServerStatus
{
    Unknown = 0,
    Online = 1,
    Offline = 2,
    Maintenance = 3
}
