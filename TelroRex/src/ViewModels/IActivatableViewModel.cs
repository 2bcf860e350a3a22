namespace TelroRex.ViewModels;

/// <summary>
/// A screen view model that MainViewModel activates when it becomes the current view and
/// deactivates when the user navigates away.
/// </summary>
public interface IActivatableViewModel
{
    Task ActivateAsync();

    void Deactivate();
}
