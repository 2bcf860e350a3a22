using System.Collections.ObjectModel;
using System.Windows.Threading;
using TelroRex.Utilities;

namespace TelroRex.Services;

/// <summary>One toast as MainWindow shows it.</summary>
public sealed record AppNotification(string Title, string Message);

/// <summary>
/// Toasts for MainWindow. Callers may be on any thread: the collection is only changed on the UI
/// thread, and each toast is taken away again after <see cref="DisplayTime"/>. While the window is
/// hidden (in the tray) the notification is also shown as a tray balloon.
/// </summary>
public sealed class NotificationService(SystemTrayService tray) : INotificationService
{
    private static readonly TimeSpan DisplayTime = TimeSpan.FromSeconds(5);
    private const int MaxVisible = 3;

    public ObservableCollection<AppNotification> Notifications { get; } = new();

    public void AddNotification(string title, string message)
    {
        var notification = new AppNotification(title, message);
        UiDispatcher.BeginInvoke(() =>
        {
            if (System.Windows.Application.Current?.MainWindow is not { IsVisible: true })
                tray.ShowBalloon(title, message);

            Notifications.Add(notification);
            // The oldest toast goes first when too many are showing at once.
            while (Notifications.Count > MaxVisible)
                Notifications.RemoveAt(0);

            var timer = new DispatcherTimer { Interval = DisplayTime };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                Notifications.Remove(notification);
            };
            timer.Start();
        });
    }
}
