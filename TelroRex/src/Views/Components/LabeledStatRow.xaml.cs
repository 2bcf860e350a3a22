/*
 * A statistic row showing an optional icon, a label, a value and a unit, with the value defaulting
 * to a dash placeholder. Most properties are plain dependency properties, but ValueForeground is
 * pushed by hand onto the named ValueText element. That push, UpdateValueForeground, runs from the
 * property-changed callback, from the Loaded event and from OnApplyTemplate, so a brush set before
 * ValueText exists is still applied later.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelroRex.Views.Components;

public partial class LabeledStatRow : UserControl
{
    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register("IconSource", typeof(ImageSource), typeof(LabeledStatRow), new PropertyMetadata(null));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register("Label", typeof(string), typeof(LabeledStatRow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("Value", typeof(string), typeof(LabeledStatRow), new PropertyMetadata("—"));

    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register("Unit", typeof(string), typeof(LabeledStatRow), new PropertyMetadata(string.Empty));

    /// <summary>
    /// The callback runs on every change of the brush, including a reset to null, and casts the
    /// owner back to LabeledStatRow.
    /// </summary>
    public static readonly DependencyProperty ValueForegroundProperty =
        DependencyProperty.Register("ValueForeground", typeof(Brush), typeof(LabeledStatRow), new PropertyMetadata(null,
            (d, _) => ((LabeledStatRow)d).UpdateValueForeground()));

    public LabeledStatRow()
    {
        InitializeComponent();

        // Reapplies on load, because the change callback may have fired while ValueText was still
        // null.
        Loaded += (_, _) => UpdateValueForeground();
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

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public Brush? ValueForeground
    {
        get => (Brush?)GetValue(ValueForegroundProperty);
        set => SetValue(ValueForegroundProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        UpdateValueForeground();
    }

    private void UpdateValueForeground()
    {
        // Skipping here is harmless because Loaded and OnApplyTemplate call this method again
        // later.
        if (ValueText == null)
        {
            return;
        }

        if (ValueForeground != null)
        {
            ValueText.Foreground = ValueForeground;
        }
        else
        {
            // ClearValue removes the local value, so the TextBlock goes back to its styled or
            // inherited foreground; assigning null would leave it with no brush.
            ValueText.ClearValue(TextBlock.ForegroundProperty);
        }
    }
}
