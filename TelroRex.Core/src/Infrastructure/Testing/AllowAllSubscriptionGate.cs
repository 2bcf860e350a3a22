/*
 * Answers both subscription questions with an already completed true, so every subscription check
 * and dedicated server access check passes without any network call.
 */
using TelroRex.Core.Application.UseCases;

namespace TelroRex.Core.Infrastructure.Testing;

/// <summary>
/// Лабораторный шлюз подписок: без учёта бэкенда.
/// </summary>
public sealed class AllowAllSubscriptionGate : ISubscriptionGate
{
    public Task<bool> HasActiveSubscriptionAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(true);

    public Task<bool> HasGameBoostDedicatedServerAccessAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(true);
}
