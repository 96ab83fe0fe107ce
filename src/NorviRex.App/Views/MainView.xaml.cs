using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using NorviRex.App.Controls;
using NorviRex.App.ViewModels;

namespace NorviRex.App.Views;

public partial class MainView : UserControl
{
    private Adorner? _outline;

    public MainView()
    {
        InitializeComponent();
        // Moves the StepChanged subscription from the old view model to the new one, so a replaced
        // context stops driving this view. The current step is outlined at once.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MainViewModel old) old.Tour.StepChanged -= OnStepChanged;
            if (e.NewValue is MainViewModel main)
            {
                main.Tour.StepChanged += OnStepChanged;
                OnStepChanged();
            }
        };
    }

    // The step may have switched the page: let it load and lay out before looking for the target.
    private void OnStepChanged() => Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, Spotlight);

    /// <summary>Brings the current step's target into view and outlines it; a step without a target just shows the card.</summary>
    private void Spotlight()
    {
        // The previous outline is removed first, so at most one exists, even when the new step has
        // no target.
        if (_outline is not null)
        {
            AdornerLayer.GetAdornerLayer(_outline.AdornedElement)?.Remove(_outline);
            _outline = null;
        }

        // Continues only for a MainViewModel whose current step has a non-null Target.
        if (DataContext is not MainViewModel { Tour.Current: { Target: { } target } }) return;
        var element = Tour.Find(this, e => Tour.GetKey(e) == target);
        // A target not found in this view's tree gets no outline, and no scroll either.
        if (element is null) return;

        element.BringIntoView();
        // An element with no adorner layer above it is scrolled into view but not outlined.
        if (AdornerLayer.GetAdornerLayer(element) is { } layer)
        {
            _outline = new OutlineAdorner(element);
            layer.Add(_outline);
        }
    }

    private sealed class OutlineAdorner(UIElement element) : Adorner(element)
    {
        private static readonly Pen Outline = new(new SolidColorBrush(Color.FromRgb(0x00, 0x67, 0xC0)), 2);

        protected override void OnRender(DrawingContext dc)
        {
            var bounds = new Rect(AdornedElement.RenderSize);
            // The outline sits 4 px outside each edge: a 100×30 element gets a 108×38 rectangle
            // with 6 px corners.
            bounds.Inflate(4, 4);
            dc.DrawRoundedRectangle(null, Outline, bounds, 6, 6);
        }
    }
}
