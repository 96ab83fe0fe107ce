/*
 * Animates an element, or each child of a panel, from a shifted and transparent state into place.
 * Setting IsEnabled subscribes to Loaded and IsVisibleChanged, and either event calls Play once
 * the element is both loaded and visible. Play reads the Delay, OffsetX, OffsetY and Stagger
 * settings from the element and hands each target to Animate. Animate starts an opacity fade and
 * two translate animations.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NorviRex.App.Controls;

/// <summary>
/// Attached behavior: a surface that enters by drifting and fading into place when it
/// becomes visible.
///
/// GPU cost note: opacity and transform animations are compositor-level — no re-layout,
/// no re-measure. This is the standard lightweight path for fluent motion.
/// </summary>
public static class Reveal
{
    // ---- attached properties ----------------------------------------------

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(Reveal),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>Stagger children of a panel with a growing delay.</summary>
    public static readonly DependencyProperty StaggerProperty =
        DependencyProperty.RegisterAttached("Stagger", typeof(bool), typeof(Reveal),
            new PropertyMetadata(false));

    /// <summary>
    /// Horizontal starting shift, which animates to zero; the default of 0 means no sideways drift.
    /// </summary>
    public static readonly DependencyProperty OffsetXProperty =
        DependencyProperty.RegisterAttached("OffsetX", typeof(double), typeof(Reveal),
            new PropertyMetadata(0.0));

    /// <summary>
    /// The default of 12 starts the element 12 units lower, so it rises into place.
    /// </summary>
    public static readonly DependencyProperty OffsetYProperty =
        DependencyProperty.RegisterAttached("OffsetY", typeof(double), typeof(Reveal),
            new PropertyMetadata(12.0));

    /// <summary>
    /// Delay is in milliseconds before the animation begins.
    /// </summary>
    public static readonly DependencyProperty DelayProperty =
        DependencyProperty.RegisterAttached("Delay", typeof(double), typeof(Reveal),
            new PropertyMetadata(0.0));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool v) => d.SetValue(IsEnabledProperty, v);

    public static bool GetStagger(DependencyObject d) => (bool)d.GetValue(StaggerProperty);
    public static void SetStagger(DependencyObject d, bool v) => d.SetValue(StaggerProperty, v);

    public static double GetOffsetX(DependencyObject d) => (double)d.GetValue(OffsetXProperty);
    public static void SetOffsetX(DependencyObject d, double v) => d.SetValue(OffsetXProperty, v);

    public static double GetOffsetY(DependencyObject d) => (double)d.GetValue(OffsetYProperty);
    public static void SetOffsetY(DependencyObject d, double v) => d.SetValue(OffsetYProperty, v);

    public static double GetDelay(DependencyObject d) => (double)d.GetValue(DelayProperty);
    public static void SetDelay(DependencyObject d, double v) => d.SetValue(DelayProperty, v);

    // ---- hookup ------------------------------------------------------------

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Non-FrameworkElement targets lack Loaded and IsVisibleChanged and are ignored.
        if (d is not FrameworkElement el) return;

        // Detach first — the attribute may be re-stamped rather than cleared —
        // so a reappearing screen runs one reveal, not one per stale handler.
        el.IsVisibleChanged -= OnVisibleChanged;
        el.Loaded -= OnLoaded;

        // Setting false leaves the element unsubscribed, so later visibility changes play nothing.
        if (e.NewValue is not true) return;

        el.IsVisibleChanged += OnVisibleChanged;
        // A view that mounts while its parent is still collapsed may miss the change.
        el.Loaded += OnLoaded;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Requiring visibility here, and IsLoaded in OnVisibleChanged, means each event plays the
        // reveal only if the other condition already holds.
        if (sender is FrameworkElement el && el.IsVisible)
            Play(el);
    }

    private static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true && sender is FrameworkElement el && el.IsLoaded)
            Play(el);
    }

    // ---- animation ----------------------------------------------------------

    /// <summary>Play the reveal now.</summary>
    public static void Play(FrameworkElement element)
    {
        double delay = GetDelay(element);
        double dx = GetOffsetX(element);
        double dy = GetOffsetY(element);

        // Staggering applies only to a Panel; any other element is animated as a whole.
        if (GetStagger(element) && element is Panel panel)
        {
            int i = 0;
            foreach (UIElement child in panel.Children)
            {
                // Collapsed children are skipped without taking a slot. Example: with Delay 100
                // and children A, B (collapsed) and C, A starts at 100 ms and C at 170 ms.
                if (child.Visibility == Visibility.Collapsed) continue;
                Animate(child, delay + i++ * 70, dx, dy);
            }
        }
        else
        {
            Animate(element, delay, dx, dy);
        }
    }

    public static void Animate(UIElement target, double delayMs, double offsetX, double offsetY)
    {
        var delayTime = TimeSpan.FromMilliseconds(delayMs);

        // An absent, non-translate or frozen transform cannot be animated here, so it is replaced
        // by a fresh TranslateTransform.
        var tt = target.RenderTransform as TranslateTransform;
        if (tt is null || tt.IsFrozen)
        {
            tt = new TranslateTransform();
            target.RenderTransform = tt;
        }

        // While BeginTime holds the animation back, the element shows this base value, so it stays
        // hidden during the delay instead of flashing visible.
        target.Opacity = 0;

        // The fade uses Normal (320 ms) while the drift uses Slow (480 ms), so the element is
        // opaque before it finishes moving.
        target.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = Motion.Normal,
            BeginTime = delayTime,
            EasingFunction = Motion.EaseOut,
        });

        tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation
        {
            From = offsetX,
            To = 0,
            Duration = Motion.Slow,
            BeginTime = delayTime,
            EasingFunction = Motion.EaseOut,
        });

        tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
        {
            From = offsetY,
            To = 0,
            Duration = Motion.Slow,
            BeginTime = delayTime,
            EasingFunction = Motion.EaseOut,
        });
    }
}
