using System.Windows.Controls;

namespace TelroRex.Views;

/// <summary>The settings screen; its DataContext is SettingsViewModel.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
