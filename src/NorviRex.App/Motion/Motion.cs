/*
 * Holds the easing curves and durations shared by the reveal and progress animations so their
 * timing matches. Each TimeSpan converts implicitly to a Duration.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace NorviRex.App.Controls;

/// <summary>Shared interface motion curves and durations.</summary>
public static class Motion
{
    public static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };
    public static readonly IEasingFunction EaseInOut = new CubicEase { EasingMode = EasingMode.EaseInOut };

    public static readonly Duration Fast = TimeSpan.FromMilliseconds(180);
    public static readonly Duration Normal = TimeSpan.FromMilliseconds(320);
    public static readonly Duration Slow = TimeSpan.FromMilliseconds(480);
}
