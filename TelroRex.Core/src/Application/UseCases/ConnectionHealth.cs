/*
 * Grades of connection health, from healthy through degraded to none.
 */
namespace TelroRex.Core.Application.UseCases;

public enum ConnectionHealth
{
    Healthy,
    HealthyFallback,
    Degraded,
    None,
}
