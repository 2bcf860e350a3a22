namespace TelroRex.Services;

/// <summary>
/// Shows short in-app notifications (toasts). May be called from any thread.
/// </summary>
public interface INotificationService
{
    void AddNotification(string title, string message);
}
