using System;
using System.Windows;
using System.Windows.Media;

namespace NordeTra;

/// <summary>
/// Background watermark: a pie wheel of radial slices around a filled hub.
/// It does not take part in hit testing.
/// </summary>
public sealed class WheelWatermark : FrameworkElement
{
    private const int Slices = 7;

    public WheelWatermark()
    {
        IsHitTestVisible = false;
        // Follows the theme while in the visual tree; redrawn when it comes back.
        Loaded += (_, _) => { Theme.Changed += OnThemeChanged; InvalidateVisual(); };
        Unloaded += (_, _) => Theme.Changed -= OnThemeChanged;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double s = Math.Min(ActualWidth, ActualHeight);
        if (s <= 0) return;
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        // For a 200 px square: ro = 98, ri ≈ 35.3, hub radius ≈ 27.3.
        double ro = s / 2 - 2, ri = ro * 0.36, gap = 3.5;

        var wheel = Theme.Brush("Watermark");
        var active = Theme.Brush("WatermarkActive");
        double step = 360.0 / Slices;
        for (int i = 0; i < Slices; i++)
        {
            // Slice 0 points up and is the only slice in the active ink.
            double mid = -90 + i * step, a0 = mid - step / 2, a1 = mid + step / 2;
            dc.DrawGeometry(i == 0 ? active : wheel, null, Sector(c, ri, ro, a0 + gap / 2, a1 - gap / 2));
        }
        dc.DrawEllipse(wheel, null, c, ri - 8, ri - 8);
    }

    private static Point P(Point c, double r, double deg)
    {
        double a = deg * Math.PI / 180;
        // Screen y grows downward, so increasing degrees turn clockwise and -90 points up.
        return new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
    }

    private static Geometry Sector(Point c, double ri, double ro, double a0, double a1)
    {
        var g = new StreamGeometry();
        using (var gc = g.Open())
        {
            gc.BeginFigure(P(c, ro, a0), isFilled: true, isClosed: true);
            // Each slice spans under 180 degrees, so the small arc is correct; with 7 slices each
            // outer arc covers 360/7 - 3.5 ≈ 47.9 degrees.
            gc.ArcTo(P(c, ro, a1), new Size(ro, ro), 0, false, SweepDirection.Clockwise, true, false);
            gc.LineTo(P(c, ri, a1), true, false);
            gc.ArcTo(P(c, ri, a0), new Size(ri, ri), 0, false, SweepDirection.Counterclockwise, true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Queued on the element's dispatcher so the redraw runs on its thread, whichever thread raises
    /// the event.
    /// </summary>
    private void OnThemeChanged() => Dispatcher.BeginInvoke(new Action(InvalidateVisual));
}
