/*
 * Animates a ProgressBar's Value toward each new number set on the attached Value property, rather
 * than setting it directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace NorviRex.App.Controls;

/// <summary>
/// Attached behavior: a ProgressBar whose value glides with eased animation instead of
/// jumping between polls.
/// </summary>
public static class SmoothProgress
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.RegisterAttached("Value", typeof(double), typeof(SmoothProgress),
            new PropertyMetadata(0.0, OnValueChanged));

    public static double GetValue(DependencyObject d) => (double)d.GetValue(ValueProperty);
    public static void SetValue(DependencyObject d, double v) => d.SetValue(ValueProperty, v);

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // With no From, each animation starts from the bar's current animated value, so a new
        // target set mid-glide continues from where the bar is. Elements other than ProgressBar
        // are ignored.
        if (d is ProgressBar bar)
            bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation
            {
                To = (double)e.NewValue,
                Duration = Motion.Normal,
                EasingFunction = Motion.EaseOut,
            });
    }
}
