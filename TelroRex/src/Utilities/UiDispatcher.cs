using System.Windows;

namespace TelroRex.Utilities;

/// <summary>
/// Queues work on the WPF UI thread.
/// </summary>
public static class UiDispatcher
{
    /// <summary>
    /// Queues the action on the application dispatcher, so actions run in the order queued. With no
    /// application, or once its dispatcher is shutting down, the action is dropped.
    /// </summary>
    public static void BeginInvoke(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        dispatcher.BeginInvoke(action);
    }
}
