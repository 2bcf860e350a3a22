using System.Windows.Controls;

namespace TelroRex.Views;

/// <summary>The sign-in screen; its DataContext is LoginViewModel.</summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
