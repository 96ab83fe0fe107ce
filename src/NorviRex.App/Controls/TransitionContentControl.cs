using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NorviRex.App.Controls;

/// <summary>
/// ContentControl that fades and slides its new content in whenever it changes.
/// Driven by a single Opacity + transform pass, so the cost is one composited frame,
/// not a layout recalculation.
/// </summary>
public sealed class TransitionContentControl : ContentControl
{
    private static readonly IEasingFunction Ease = new CubicEase { EasingMode = EasingMode.EaseOut };

    public TransitionContentControl()
    {
        // Created here so the slide below finds a TranslateTransform. If RenderTransform is
        // replaced, only the fade runs.
        RenderTransform = new TranslateTransform();
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);

        // Clearing the content is not animated.
        if (newContent is null) return;

        var duration = TimeSpan.FromMilliseconds(260);

        // From = 0 restarts at transparent on every change, even mid-transition.
        BeginAnimation(OpacityProperty, new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = duration,
            EasingFunction = Ease,
        });

        if (RenderTransform is TranslateTransform tt)
        {
            // Slides up from 14 units below to rest, in step with the 260 ms fade.
            tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
            {
                From = 14,
                To = 0,
                Duration = duration,
                EasingFunction = Ease,
            });
        }
    }
}
