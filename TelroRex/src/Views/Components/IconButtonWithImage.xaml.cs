/*
 * An icon button control whose icon, command, tooltip, sizes, margin and background are all
 * dependency properties, so XAML bindings, styles and triggers can set them. The class only
 * registers those properties and wraps each in a CLR accessor that reads or writes the registered
 * value. No property has a change callback or validation, so a new value just replaces the stored
 * one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelroRex.Views.Components;

public partial class IconButtonWithImage : UserControl
{
    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register("IconSource", typeof(ImageSource), typeof(IconButtonWithImage), new PropertyMetadata(null));

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register("Command", typeof(ICommand), typeof(IconButtonWithImage), new PropertyMetadata(null));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register("CommandParameter", typeof(object), typeof(IconButtonWithImage), new PropertyMetadata(null));

    /// <summary>
    /// Defaulting to an empty string rather than null means the (string) cast in ToolTipText
    /// returns "" until a caller sets a value.
    /// </summary>
    public static readonly DependencyProperty ToolTipTextProperty =
        DependencyProperty.Register("ToolTipText", typeof(string), typeof(IconButtonWithImage), new PropertyMetadata(string.Empty));

    /// <summary>
    /// The default must be a double literal (38d), because WPF rejects a default whose type differs
    /// from the registered typeof(double), and an int 38 would throw when the type is initialized.
    /// </summary>
    public static readonly DependencyProperty ButtonSizeProperty =
        DependencyProperty.Register("ButtonSize", typeof(double), typeof(IconButtonWithImage), new PropertyMetadata(38d));

    /// <summary>
    /// Same double-literal rule as ButtonSize; the icon defaults to 20, smaller than the 38 button,
    /// which leaves room around it.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register("IconSize", typeof(double), typeof(IconButtonWithImage), new PropertyMetadata(20d));

    /// <summary>
    /// Thickness is a struct, so every read of the default returns its own copy of the zero margin.
    /// </summary>
    public static readonly DependencyProperty ButtonMarginProperty =
        DependencyProperty.Register("ButtonMargin", typeof(Thickness), typeof(IconButtonWithImage), new PropertyMetadata(new Thickness(0)));

    /// <summary>
    /// A null default means no background brush is supplied unless a caller sets one.
    /// </summary>
    public static readonly DependencyProperty ButtonBackgroundProperty =
        DependencyProperty.Register("ButtonBackground", typeof(Brush), typeof(IconButtonWithImage), new PropertyMetadata(null));

    public IconButtonWithImage()
    {
        InitializeComponent();
    }

    public ImageSource? IconSource
    {
        get => (ImageSource?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    /// <summary>
    /// Typed as object so any value, including null, can be passed along with Command.
    /// </summary>
    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public string ToolTipText
    {
        get => (string)GetValue(ToolTipTextProperty);
        set => SetValue(ToolTipTextProperty, value);
    }

    public double ButtonSize
    {
        get => (double)GetValue(ButtonSizeProperty);
        set => SetValue(ButtonSizeProperty, value);
    }

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public Thickness ButtonMargin
    {
        get => (Thickness)GetValue(ButtonMarginProperty);
        set => SetValue(ButtonMarginProperty, value);
    }

    public Brush? ButtonBackground
    {
        get => (Brush?)GetValue(ButtonBackgroundProperty);
        set => SetValue(ButtonBackgroundProperty, value);
    }
}
