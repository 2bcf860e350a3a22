/*
 * A sidebar navigation entry whose icon, label, command, command parameter, active flag and label
 * visibility are all dependency properties, so a sidebar view can bind them per item. The class
 * only registers the properties and wraps them in CLR accessors, with no change callbacks.
 * Defaults give an inactive item with an empty label that is shown, and no icon or command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelroRex.Views.Components;

public partial class SidebarNavItem : UserControl
{
    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register("IconSource", typeof(ImageSource), typeof(SidebarNavItem), new PropertyMetadata(null));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register("Label", typeof(string), typeof(SidebarNavItem), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Null by default, so an item runs no command until one is bound.
    /// </summary>
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register("Command", typeof(ICommand), typeof(SidebarNavItem), new PropertyMetadata(null));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register("CommandParameter", typeof(object), typeof(SidebarNavItem), new PropertyMetadata(null));

    /// <summary>
    /// Registered as bool with a boxed false default, so the unboxing cast in IsActive always finds
    /// a bool.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register("IsActive", typeof(bool), typeof(SidebarNavItem), new PropertyMetadata(false));

    /// <summary>
    /// Labels are visible by default; setting this to false hides them.
    /// </summary>
    public static readonly DependencyProperty ShowLabelProperty =
        DependencyProperty.Register("ShowLabel", typeof(bool), typeof(SidebarNavItem), new PropertyMetadata(true));

    public SidebarNavItem()
    {
        InitializeComponent();
    }

    public ImageSource? IconSource
    {
        get => (ImageSource?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public bool ShowLabel
    {
        get => (bool)GetValue(ShowLabelProperty);
        set => SetValue(ShowLabelProperty, value);
    }
}
