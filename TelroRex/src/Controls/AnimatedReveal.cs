/*
 * Shows or hides its child by animating Progress from 0 to 1, which scales the height reported in
 * measure while the child is still arranged at full height and clipped. IsOpen changes run
 * Transition, which snaps or animates Progress over 180 ms; Progress changes re-measure and keep
 * the child visible until a closing animation reaches 0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace TelroRex.Controls;

/// <summary>
/// Wrapper that animates its child being shown/hidden by interpolating its
/// measured height from 0 to its natural height.
/// Reduces to plain visibility when system animations are off.
/// </summary>
public sealed class AnimatedReveal : Decorator
{
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(AnimatedReveal), new PropertyMetadata(false, OnOpenChanged));

    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(AnimatedReveal),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure, OnProgressChanged));

    private double _contentHeight;

    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

    public double Progress => (double)GetValue(ProgressProperty);

    public AnimatedReveal()
    {
        // The child is arranged taller than the reported height, so without clipping it spills out
        // mid-animation.
        ClipToBounds = true;
        Loaded += (_, _) => Transition(false);
        Unloaded += (_, _) => Transition(false);
    }

    /// <summary>
    /// Animates only once loaded and when Windows client-area animations are on; otherwise the
    /// change is instant.
    /// </summary>
    private static void OnOpenChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args) =>
        ((AnimatedReveal)owner).Transition(((AnimatedReveal)owner).IsLoaded && SystemParameters.ClientAreaAnimation);

    private static void OnProgressChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        var reveal = (AnimatedReveal)owner;
        if (reveal.Child is not null) reveal.Child.Visibility = reveal.IsOpen || reveal.Progress > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Transition(bool animate)
    {
        // Read before the animation is removed, so reversing mid-animation starts from the current
        // value.
        var from = Progress;
        var target = IsOpen ? 1.0 : 0.0;
        IsHitTestVisible = IsOpen;
        KeyboardNavigation.SetTabNavigation(this, IsOpen ? KeyboardNavigationMode.Continue : KeyboardNavigationMode.None);
        if (Child is not null) Child.Visibility = IsOpen || (animate && from > 0) ? Visibility.Visible : Visibility.Collapsed;

        // Setting the base value after removing the animation makes the target the value kept once
        // any animation ends.
        BeginAnimation(ProgressProperty, null);
        SetValue(ProgressProperty, target);
        if (!animate || Math.Abs(from - target) <= 0.001) return;

        var animation = new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.HoldEnd };
        animation.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
        BeginAnimation(ProgressProperty, animation);
        // When closing, the SetValue above briefly makes Progress 0, which can collapse the child
        // via OnProgressChanged; this keeps it shown while animating.
        if (Child is not null) Child.Visibility = Visibility.Visible;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null) return default;
        if (!IsOpen && Progress <= 0) Child.Visibility = Visibility.Collapsed;
        Child.Measure(new Size(constraint.Width, double.PositiveInfinity));
        _contentHeight = Child.DesiredSize.Height;
        // Example: natural height 120 at Progress 0.25 reports 30.
        return new Size(Child.DesiredSize.Width, _contentHeight * Math.Clamp(Progress, 0, 1));
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        Child?.Arrange(new Rect(0, 0, arrangeSize.Width, _contentHeight));
        return arrangeSize;
    }
}
