/*
 * Draws a 0–100 percentage trend in a single OnRender pass. PlotRect reserves margins for y-axis
 * labels on the left and time labels below. Samples from Values are right-aligned on a grid of
 * Capacity slots, and Smooth turns them into one filled area and two strokes. Mouse movement maps
 * the pointer's x position to a sample index kept in _hover. Each render splits the line at that
 * index into a bright part and a dim part and draws a readout there, and leaving the control
 * resets the readout to the newest sample.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace NorviRex.App.Controls;

/// <summary>
/// Task Manager–grade utilisation trend: smooth curve, dashed gridlines, time axis, and a
/// hover readout. Drawn in OnRender — a single render pass, no Shapes, no layout churn.
/// Smoothing is Catmull-Rom → cubic Bézier, so the curve passes through every sample.
/// </summary>
public sealed class LiveChart : FrameworkElement
{
    /// <summary>
    /// The list is read only while rendering and on mouse moves. Assigning a different list
    /// schedules a redraw through AffectsRender.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(
        nameof(Values), typeof(IReadOnlyList<double>), typeof(LiveChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Version is never read by this class. Changing it only schedules a redraw, which lets a
    /// caller repaint after altering the contents of the same Values list.
    /// </summary>
    public static readonly DependencyProperty VersionProperty = DependencyProperty.Register(
        nameof(Version), typeof(int), typeof(LiveChart),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Number of sample slots across the plot width. With the default of 60 and five time labels,
    /// each label gap spans 15 slots.
    /// </summary>
    public static readonly DependencyProperty CapacityProperty = DependencyProperty.Register(
        nameof(Capacity), typeof(int), typeof(LiveChart),
        new FrameworkPropertyMetadata(60, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<double>? Values { get => (IReadOnlyList<double>?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public int Version { get => (int)GetValue(VersionProperty); set => SetValue(VersionProperty, value); }
    public int Capacity { get => (int)GetValue(CapacityProperty); set => SetValue(CapacityProperty, value); }

    /// <summary>
    /// Margins in device-independent units: 44 on the left for the y labels, 14 above the plot, 8
    /// on the right, and 26 below for the time labels.
    /// </summary>
    private const double AxisWidth = 44, AxisHeight = 26, TopPad = 14, RightPad = 8;

    /// <summary>
    /// Freezing makes these static brushes and pens read-only, so every chart instance shares the
    /// same objects.
    /// </summary>
    private static readonly Brush GridBrush = Frozen(new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)));
    private static readonly Brush LabelBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x6B, 0x6B, 0x70)));
    private static readonly Brush AreaBrush = Frozen(new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)));
    private static readonly Brush HaloBrush = Frozen(new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)));
    private static readonly Brush TooltipBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x20)));
    private static readonly Pen GridPen = Frozen(new Pen(GridBrush, 1));
    private static readonly Pen LinePen = Frozen(new Pen(Brushes.White, 2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
    private static readonly Pen DimLinePen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)), 2) { LineJoin = PenLineJoin.Round });
    private static readonly Pen GuidePen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), 1) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) });
    private static readonly Pen TooltipPen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x38, 0x38, 0x3B)), 1));

    private static readonly Typeface LabelFace = new(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface ValueFace = new(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>
    /// Index into Values of the sample under the pointer. Null means the pointer is outside, and
    /// rendering then uses the newest sample.
    /// </summary>
    private int? _hover;

    public LiveChart()
    {
        ClipToBounds = true;
        Cursor = Cursors.Cross;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var values = Values;
        if (values is null || values.Count == 0) return;

        var plot = PlotRect();
        // Uses the same step and offset as OnRender so the pointer maps back onto sample
        // positions. Example: Capacity 60 and plot width 590 give step 10; with 30 values the
        // offset is 30, so a pointer 453 units into the plot rounds to slot 45, which is index 15.
        double step = plot.Width / Math.Max(1, Capacity - 1);
        int offset = Capacity - values.Count;
        int index = (int)Math.Round((e.GetPosition(this).X - plot.Left) / step) - offset;
        // A pointer left of the first sample or past the last one selects the nearest end sample.
        index = Math.Clamp(index, 0, values.Count - 1);
        // Skips the redraw while the pointer stays on the same sample.
        if (_hover == index) return;

        _hover = index;
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Sizes are floored at 0, so a control smaller than its margins yields an empty rectangle, and
    /// OnRender then draws nothing beyond its hit-test background.
    /// </summary>
    private Rect PlotRect() => new(AxisWidth, TopPad,
        Math.Max(0, ActualWidth - AxisWidth - RightPad),
        Math.Max(0, ActualHeight - TopPad - AxisHeight));

    protected override void OnRender(DrawingContext dc)
    {
        // Keep the whole control hit-testable even where nothing is painted.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

        var plot = PlotRect();
        if (plot.Width <= 0 || plot.Height <= 0) return;

        // Passed to every FormattedText so text is laid out for the current display scale.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // Gridlines + y-axis labels.
        for (int g = 0; g <= 100; g += 20)
        {
            // g runs 0, 20, …, 100, giving six lines measured up from the plot bottom.
            double y = plot.Bottom - plot.Height * g / 100.0;
            dc.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));

            var label = Text($"{g}%", 11, LabelBrush, LabelFace, dpi);
            // Each label is right-aligned 10 units left of the plot edge and vertically centred on
            // its line.
            dc.DrawText(label, new Point(plot.Left - label.Width - 10, y - label.Height / 2));
        }

        // Time axis.
        string[] ticks = ["60 seconds", "45 seconds", "30 seconds", "15 seconds", "Now"];
        for (int t = 0; t < ticks.Length; t++)
        {
            // Places the five ticks at 0, ¼, ½, ¾ and the full plot width.
            double x = plot.Left + plot.Width * t / (ticks.Length - 1);
            var label = Text(ticks[t], 11, LabelBrush, LabelFace, dpi);
            // Centred labels at the ends would overhang the plot, so the first is kept no further
            // left than 4 units before the plot and the last ends at the right edge. The Math.Max
            // keeps Clamp's minimum at or below its maximum when a label is wider than the plot.
            double lx = Math.Clamp(x - label.Width / 2, plot.Left - 4, Math.Max(plot.Left - 4, plot.Right - label.Width));
            dc.DrawText(label, new Point(lx, plot.Bottom + 8));
        }

        var values = Values;
        // A curve needs at least two samples. With fewer, only the grid and axes are drawn.
        if (values is null || values.Count < 2) return;

        double step = plot.Width / Math.Max(1, Capacity - 1);
        // Example: Capacity 60 with 30 samples gives offset 30, so the first sample sits mid-plot
        // and the last at plot.Right.
        int offset = Capacity - values.Count;   // right-align against "now"

        var pts = new Point[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            // Out-of-range samples are pinned to the plot edges for drawing, while the readout
            // prints the unclamped value.
            double v = Math.Clamp(values[i], 0, 100);
            pts[i] = new Point(plot.Left + (i + offset) * step,
                               plot.Bottom - plot.Height * v / 100.0);
        }

        // With no hover, cut is the last index, so the whole line is bright and the dim stroke is
        // skipped. Math.Min guards against a _hover left over from a longer list.
        int cut = Math.Min(_hover ?? values.Count - 1, values.Count - 1);

        // Fill first, under both strokes.
        dc.DrawGeometry(AreaBrush, null,
            Smooth(pts, 0, pts.Length - 1, closeTo: plot.Bottom));
        // The bright and dim strokes share the point at cut, so they meet without a gap.
        dc.DrawGeometry(null, LinePen, Smooth(pts, 0, cut));
        if (cut < pts.Length - 1)
            dc.DrawGeometry(null, DimLinePen, Smooth(pts, cut, pts.Length - 1));

        // Hover readout.
        var p = pts[cut];
        dc.DrawLine(GuidePen, new Point(p.X, plot.Top), new Point(p.X, plot.Bottom));
        dc.DrawEllipse(HaloBrush, null, p, 11, 11);
        dc.DrawEllipse(Brushes.White, null, p, 4.5, 4.5);

        // Format "0" rounds the raw sample to a whole number.
        var tip = Text($"{values[cut]:0}%", 12, Brushes.White, ValueFace, dpi);
        double w = tip.Width + 16, h = tip.Height + 8;
        // Centres the tooltip on the point but keeps it inside the plot horizontally. Math.Max
        // again keeps the Clamp bounds ordered when the plot is narrower than the tooltip.
        double tx = Math.Clamp(p.X - w / 2, plot.Left, Math.Max(plot.Left, plot.Right - w));
        // Sits 16 units above the point, or flips to 16 below when it would rise past the plot
        // top.
        double ty = p.Y - h - 16 < plot.Top ? p.Y + 16 : p.Y - h - 16;

        dc.DrawRoundedRectangle(TooltipBrush, TooltipPen, new Rect(tx, ty, w, h), 4, 4);
        dc.DrawText(tip, new Point(tx + 8, ty + 4));
    }

    /// <summary>
    /// Builds a smooth path through the points using Catmull-Rom → cubic Bézier conversion.
    /// Without <paramref name="closeTo"/> the figure is left open for use as a stroke; with it,
    /// the figure is closed down to that baseline and filled.
    /// </summary>
    private static StreamGeometry Smooth(Point[] pts, int from, int to, double? closeTo = null)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            if (closeTo is double bottom)
            {
                // For a fill, the figure starts on the baseline under the first point and climbs
                // to it with an unstroked line. The closing LineTo and isClosed then return it
                // along the baseline.
                ctx.BeginFigure(new Point(pts[from].X, bottom), isFilled: true, isClosed: true);
                ctx.LineTo(pts[from], isStroked: false, isSmoothJoin: false);
            }
            else
                ctx.BeginFigure(pts[from], isFilled: false, isClosed: false);   // open figure

            for (int i = from; i < to; i++)
            {
                // Neighbours are clamped to the whole array, not to from..to, so both halves split
                // at cut use the real points on either side. For cut = 10, both curves shape point
                // 10 with pts[11] − pts[9], and their tangents match.
                var p0 = pts[Math.Max(i - 1, 0)];
                var p1 = pts[i];
                var p2 = pts[i + 1];
                var p3 = pts[Math.Min(i + 2, pts.Length - 1)];

                // control = segmentStart + (nextStart - prevStart) / 6 — the standard
                // Catmull-Rom → cubic-Bézier conversion; end segments reuse the endpoint.
                var c1 = new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
                var c2 = new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);
                ctx.BezierTo(c1, c2, p2, isStroked: true, isSmoothJoin: true);
            }

            if (closeTo is double b)
                ctx.LineTo(new Point(pts[to].X, b), isStroked: false, isSmoothJoin: false);
        }

        // Freezing makes the geometry read-only; it is rebuilt on every render.
        g.Freeze();
        return g;
    }

    private static FormattedText Text(string s, double size, Brush brush, Typeface face, double dpi) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size, brush, dpi);

    /// <summary>
    /// Returns the same instance it froze, so it can be used inline in the static initializers.
    /// </summary>
    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }
}
