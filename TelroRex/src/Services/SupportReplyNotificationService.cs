/*
 * Polls the support notifications endpoint every 30 seconds once started, shows each notification
 * not seen before, then reports it delivered. A timer drives PollOnceAsync, a semaphore allows one
 * poll at a time, and a locked ID set is shared between polling and Stop. Failures are only logged
 * at debug level; after Dispose, Start does nothing.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TelroRex.Core.Infrastructure.Api;
using Microsoft.Extensions.Logging;

namespace TelroRex.Services;

public sealed class SupportReplyNotificationService : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Web defaults match JSON property names case-insensitively in camelCase, e.g. notifications,
    /// id, title.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly INotificationService _notificationService;
    private readonly ILogger<SupportReplyNotificationService> _logger;
    /// <summary>
    /// IDs shown since creation or the last Stop; guarded by locking the set itself because timer
    /// polls and Stop run on different threads.
    /// </summary>
    private readonly HashSet<Guid> _seen = [];
    private readonly SemaphoreSlim _pollLock = new(1, 1);

    private Timer? _timer;
    private bool _disposed;

    public SupportReplyNotificationService(
        ApiHttpClient api,
        INotificationService notificationService,
        ILogger<SupportReplyNotificationService> logger)
    {
        ArgumentNullException.ThrowIfNull(api);
        _httpClient = api.HttpClient;
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Start()
    {
        if (_disposed) return;
        // Created once; the first poll runs immediately, then every 30 seconds. The returned task
        // is discarded, so PollOnceAsync catches its own exceptions.
        _timer ??= new Timer(
            static state => _ = ((SupportReplyNotificationService)state!).PollOnceAsync(),
            this,
            TimeSpan.Zero,
            PollInterval);
    }

    public void Stop()
    {
        // Disposing the timer stops further ticks but does not wait for a poll already in flight.
        _timer?.Dispose();
        _timer = null;
        // A timer-driven poll may be adding to the set on another thread.
        lock (_seen) _seen.Clear();
    }

    public async Task PollOnceAsync(CancellationToken cancellationToken = default)
    {
        // Zero timeout: if a poll is already running, for example a slow response overlapping the
        // next tick, this call returns at once instead of queuing.
        if (!_pollLock.Wait(0)) return;
        try
        {
            using var response = await _httpClient.GetAsync("/support/notifications", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Support notification poll skipped. Status={StatusCode}", response.StatusCode);
                return;
            }

            var body = await response.Content.ReadFromJsonAsync<SupportNotificationsResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);

            // A null body, such as a JSON null, is treated as no notifications.
            foreach (var item in body?.Notifications ?? [])
            {
                lock (_seen)
                {
                    // The ID is recorded before showing, so a notification returned again, e.g.
                    // after a failed delivery mark, is not shown twice; the lock ends before the
                    // awaits.
                    if (!_seen.Add(item.Id)) continue;
                }
                _notificationService.AddNotification(item.Title, item.Body);
                // Marked only after the notification is added; a failed mark is logged and left,
                // and clearing the set in Stop lets it show again later.
                await MarkDeliveredAsync(item.Id, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Support notification poll failed.");
        }
        finally
        {
            _pollLock.Release();
        }
    }

    private async Task MarkDeliveredAsync(Guid id, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.PostAsync(
                $"/support/notifications/{id}/delivered",
                null,
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug(
                    "Failed to mark support notification delivered. Id={Id}, Status={StatusCode}",
                    id,
                    response.StatusCode);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Failed to mark support notification delivered. Id={Id}", id);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        _pollLock.Dispose();
    }
}

public sealed class SupportNotificationsResponse
{
    public IReadOnlyList<SupportDesktopNotificationDto> Notifications { get; init; } = [];
}

public sealed class SupportDesktopNotificationDto
{
    public Guid Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public JsonElement Data { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
