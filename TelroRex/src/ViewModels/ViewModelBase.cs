using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace TelroRex.ViewModels;

/// <summary>
/// Shared MVVM base providing property change notification and a Set helper.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // This uses the default equality for T, so strings compare by value and reference types
        // without overrides compare by identity.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>
    /// Gets a localized string from the application resources.
    /// </summary>
    protected static string GetString(string key)
    {
        try
        {
            // A missing key, or no running Application, yields the key itself. A non-string
            // resource also falls back to the key.
            return System.Windows.Application.Current?.Resources[key] as string ?? key;
        }
        catch
        {
            return key;
        }
    }
}
