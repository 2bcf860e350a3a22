/*
 * Lets a PasswordBox's Password take part in data binding through an attached string property.
 * With BindPassword on, each PasswordChanged copies the typed text into BoundPassword; a change
 * pushed into BoundPassword from the binding source is written into Password. A per-box IsUpdating
 * flag is raised around each write, so a write from one side does not echo back from the other.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelroRex.Views.Behaviors;

/// <summary>
/// Provides an attached property to bind a PasswordBox to a string property.
/// Note: This is less secure than using the PasswordBox directly, so use responsibly.
/// </summary>
public static class PasswordBoxAssistant
{
    /// <summary>
    /// Binds two-way by default, so a plain binding sends typed text to the source; the default
    /// value is an empty string.
    /// </summary>
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached(
            "BoundPassword",
            typeof(string),
            typeof(PasswordBoxAssistant),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged));

    /// <summary>
    /// Must be true for typing to reach BoundPassword; BoundPassword alone still writes into the
    /// box.
    /// </summary>
    public static readonly DependencyProperty BindPasswordProperty =
        DependencyProperty.RegisterAttached(
            "BindPassword",
            typeof(bool),
            typeof(PasswordBoxAssistant),
            new PropertyMetadata(false, OnBindPasswordChanged));

    /// <summary>
    /// Stored on each PasswordBox, so the guard of one box never blocks another.
    /// </summary>
    private static readonly DependencyProperty IsUpdatingProperty =
        DependencyProperty.RegisterAttached(
            "IsUpdating",
            typeof(bool),
            typeof(PasswordBoxAssistant),
            new PropertyMetadata(false));

    public static void SetBoundPassword(DependencyObject dp, string? value)
    {
        dp.SetValue(BoundPasswordProperty, value);
    }

    public static string? GetBoundPassword(DependencyObject dp)
    {
        return (string?)dp.GetValue(BoundPasswordProperty);
    }

    public static void SetBindPassword(DependencyObject dp, bool value)
    {
        dp.SetValue(BindPasswordProperty, value);
    }

    public static bool GetBindPassword(DependencyObject dp)
    {
        return (bool)dp.GetValue(BindPasswordProperty);
    }

    private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
    {
        if (dp is not PasswordBox passwordBox)
        {
            return;
        }

        // Unsubscribes on the old true value and subscribes on the new one, so the handler is
        // never attached twice.
        if ((bool)e.OldValue)
        {
            passwordBox.PasswordChanged -= HandlePasswordChanged;
        }

        if ((bool)e.NewValue)
        {
            passwordBox.PasswordChanged += HandlePasswordChanged;
        }
    }

    private static void OnBoundPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
    {
        if (dp is not PasswordBox passwordBox)
        {
            return;
        }

        // Prevent infinite loop
        if ((bool)passwordBox.GetValue(IsUpdatingProperty))
        {
            return;
        }

        // Setting Password raises PasswordChanged; the handler's write-back then repeats the same
        // value. A null value clears the box.
        passwordBox.SetValue(IsUpdatingProperty, true);
        passwordBox.Password = e.NewValue as string ?? string.Empty;
        passwordBox.SetValue(IsUpdatingProperty, false);
    }

    private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
    {
        var passwordBox = (PasswordBox)sender;
        // Raising the flag first makes the resulting OnBoundPasswordChanged return early, so the
        // box is not rewritten with its own text.
        passwordBox.SetValue(IsUpdatingProperty, true);
        SetBoundPassword(passwordBox, passwordBox.Password);
        passwordBox.SetValue(IsUpdatingProperty, false);
    }
}
