using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace TelroRex.Views.Behaviors;

/// <summary>
/// Attached property that adds a smooth fade + slide transition to a
/// <see cref="ContentControl"/>'s content swap.
///
/// <code>
/// &lt;ContentControl Content="{Binding CurrentView}"
///                 behaviors:ContentTransitions.IsEnabled="True" /&gt;
/// </code>
///
/// When the <c>Content</c> property changes (re-navigation between tabs),
/// the control starts 10 px lower, slides up into place and fades to opacity 1
/// over the <c>AnimDurPageIn</c> resource (260 ms by default).
/// </summary>
public static class ContentTransitions
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(ContentTransitions),
            new PropertyMetadata(false, OnIsEnabledChanged));

    private static readonly DependencyProperty ContentChangedHandlerProperty =
        DependencyProperty.RegisterAttached(
            "ContentChangedHandler",
            typeof(EventHandler),
            typeof(ContentTransitions),
            new PropertyMetadata(null));

    private static readonly DependencyPropertyDescriptor? ContentDescriptor =
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    private static void SetContentChangedHandler(DependencyObject element, EventHandler? value) =>
        element.SetValue(ContentChangedHandlerProperty, value);

    private static EventHandler? GetContentChangedHandler(DependencyObject element) =>
        element.GetValue(ContentChangedHandlerProperty) as EventHandler;

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only ContentControl hosts get the transition; the descriptor lookup can fail, and
        // without it there is no way to watch Content, so the property then does nothing.
        if (d is not ContentControl cc || ContentDescriptor is null)
        {
            return;
        }

        if (e.NewValue is true)
        {
            EnsureTransforms(cc);

            // The handler is stored on the control so the same delegate instance can be removed
            // later; a fresh lambda would never match in RemoveValueChanged.
            var handler = GetContentChangedHandler(cc);
            if (handler is null)
            {
                handler = (_, _) => Play(cc);
                SetContentChangedHandler(cc, handler);
            }

            // Setting IsEnabled to true again while already true is not a change, so the callback
            // does not run twice and no second subscription is added.
            ContentDescriptor!.AddValueChanged(cc, handler);
        }
        else
        {
            var handler = GetContentChangedHandler(cc);
            if (handler is not null)
            {
                // The descriptor keeps a strong reference to the control while subscribed, so
                // turning the property off is what releases it.
                ContentDescriptor!.RemoveValueChanged(cc, handler);
                SetContentChangedHandler(cc, null);
            }
        }
    }

    /// <summary>
    /// Installs a TransformGroup holding a TranslateTransform so Play has a Y offset to animate.
    /// </summary>
    private static void EnsureTransforms(FrameworkElement fe)
    {
        // Idempotent: leave an existing TransformGroup + its children alone.
        if (fe.RenderTransform is not TransformGroup)
        {
            var group = new TransformGroup();
            group.Children.Add(new TranslateTransform());
            fe.RenderTransform = group;
        }

        // An origin of (0,0) is treated as unset and moved to the centre; any other origin the
        // control already has is kept.
        if (fe.RenderTransformOrigin.X == 0 && fe.RenderTransformOrigin.Y == 0)
        {
            fe.RenderTransformOrigin = new Point(0.5, 0.5);
        }
    }

    /// <summary>
    /// Runs on every Content change: opacity 0 to 1 and Y 10 to 0 over the same duration and
    /// easing, so fade and slide end together.
    /// </summary>
    private static void Play(FrameworkElement fe)
    {
        // A finished transition holds its end values over the base values, so the held
        // animations are removed first; otherwise the resets below would not show and the next
        // transition would run from 1 to 1 and from 0 to 0.
        fe.BeginAnimation(UIElement.OpacityProperty, null);
        // Hide the incoming content; it fades back in while the translate slide runs.
        fe.Opacity = 0;

        var translate = GetTranslate(fe);
        if (translate != null)
        {
            translate.BeginAnimation(TranslateTransform.YProperty, null);
            // Start the new content slightly lower so it eases up into place.
            translate.Y = 10;
        }

        var duration = GetTimeSpanResource(fe, "AnimDurPageIn", TimeSpan.FromMilliseconds(260));
        // Falls back to a cubic ease-out when the shared easing resource is missing or is not an
        // IEasingFunction.
        var easing = fe.TryFindResource("EaseOutCubic") as IEasingFunction
                     ?? new CubicEase { EasingMode = EasingMode.EaseOut };

        var fade = new DoubleAnimation(1, new Duration(duration))
        {
            EasingFunction = easing
        };
        // The held or running animation was removed above, so the fade starts from the reset
        // value; SnapshotAndReplace makes a swap restart cleanly instead of queuing.
        fe.BeginAnimation(UIElement.OpacityProperty, fade, HandoffBehavior.SnapshotAndReplace);

        if (translate != null)
        {
            var slide = new DoubleAnimation(0, new Duration(duration))
            {
                EasingFunction = easing
            };
            translate.BeginAnimation(TranslateTransform.YProperty, slide, HandoffBehavior.SnapshotAndReplace);
        }

    }

    /// <summary>
    /// Returns the first TranslateTransform in a group, or a bare TranslateTransform; any other
    /// transform yields null and only the fade runs.
    /// </summary>
    private static TranslateTransform? GetTranslate(FrameworkElement fe)
    {
        if (fe.RenderTransform is TransformGroup group)
        {
            foreach (var t in group.Children)
            {
                if (t is TranslateTransform tt)
                {
                    return tt;
                }
            }
        }

        return fe.RenderTransform as TranslateTransform;
    }

    /// <summary>
    /// Accepts a TimeSpan resource or a string such as "0:0:0.26" parsed with the invariant
    /// culture; anything else uses the fallback.
    /// </summary>
    private static TimeSpan GetTimeSpanResource(FrameworkElement fe, string key, TimeSpan fallback)
    {
        return fe.TryFindResource(key) switch
        {
            null => fallback,
            TimeSpan ts => ts,
            string s when TimeSpan.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => fallback
        };
    }
}
