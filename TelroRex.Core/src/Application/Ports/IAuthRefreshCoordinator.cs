/*
 * Hands a caller-supplied refresh operation to a coordinator, which yields the same result type.
 */
namespace TelroRex.Core.Application.Ports;

public interface IAuthRefreshCoordinator
{
    Task<AuthRefreshExecutionResult> ExecuteAsync(
        Func<CancellationToken, Task<AuthRefreshExecutionResult>> refreshOperation,
        CancellationToken cancellationToken);
}
