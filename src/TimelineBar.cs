/*
 * Draws and edits a timeline cut into clips at sorted cut times, with each clip flagged as kept or
 * removed. removed holds one flag per clip, so it always has one more entry than points. Edits
 * raise BeforeEdit first, so a listener can save a Capture for undo, and then raise Changed. Mouse
 * input scrubs the playhead and raises SeekRequested, drags a cut or adds one on double-click, and
 * deletes one on right-click.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace NordeTra;

public sealed class SeekEventArgs(double seconds) : EventArgs { public double Seconds { get; } = seconds; }

/// <summary>
/// Snapshot returned by Capture and accepted by Restore, which pads or trims Removed to fit Points.
/// </summary>
public sealed class TimelineState
{
    public List<double> Points { get; init; } = [];
    public List<bool> Removed { get; init; } = [];
}

public sealed class TimelineBar : FrameworkElement
{
    readonly List<double> points = [];
    readonly List<bool> removed = [false];
    int selected = -1;
    double duration, position;
    const double HandleZoneTop = 56, HandleZoneBottom = 86, HandleRadius = 10;

    public event EventHandler<SeekEventArgs>? SeekRequested;
    public event EventHandler? Changed;
    public event EventHandler? BeforeEdit;

    public double Duration { get => duration; set { duration = Math.Max(0, value); InvalidateVisual(); } }
    public IReadOnlyList<double> Points => points;
    public IReadOnlyList<bool> Removed => removed;
    public double Position => position;
    public int Selected => selected;
    /// <summary>
    /// Counts the cuts at or before the playhead, which gives the 0-based index of the current
    /// clip, from 0 to points.Count.
    /// </summary>
    public int CurrentClip => points.Count(x => x <= position);
    public bool CurrentClipRemoved => removed[CurrentClip];
    public int KeptCount => removed.Count(x => !x);
    /// <summary>
    /// Reports removed clips as 1-based numbers, matching the labels drawn on the ruler.
    /// </summary>
    public IEnumerable<int> RemovedClips => removed.Select((r, i) => (r, i)).Where(t => t.r).Select(t => t.i + 1);

    public TimelineBar()
    {
        Height = 90;
        MinHeight = 90;
        Focusable = true;
        ClipToBounds = true;
    }

    /// <summary>
    /// A 14 px margin is kept on each side. With ActualWidth 228 and duration 100, W is 200 and
    /// time 50 maps to X 114, while T maps back and clamps to the timeline.
    /// </summary>
    double W => Math.Max(1, ActualWidth - 28);
    double X(double time) => 14 + (duration > 0 ? time / duration * W : 0);
    double T(double x) => duration > 0 ? Math.Clamp((x - 14) / W * duration, 0, duration) : 0;

    public void Set(double time)
    {
        position = Math.Clamp(time, 0, duration);
        InvalidateVisual();
    }

    public TimelineState Capture() => new() { Points = [.. points], Removed = [.. removed] };

    public void Restore(TimelineState s)
    {
        points.Clear();
        points.AddRange(s.Points);
        removed.Clear();
        removed.AddRange(s.Removed);
        while (removed.Count < points.Count + 1) removed.Add(false);
        while (removed.Count > points.Count + 1) removed.RemoveAt(removed.Count - 1);
        selected = -1;
        Change();
    }

    void Change() { InvalidateVisual(); Changed?.Invoke(this, EventArgs.Empty); }

    public void Add()
    {
        // A cut is refused within 0.05 s of either end or of an existing cut, which also keeps
        // points free of duplicates.
        if (duration <= 0 || position < 0.05 || position > duration - 0.05 || points.Any(x => Math.Abs(x - position) < 0.05)) return;
        BeforeEdit?.Invoke(this, EventArgs.Empty);
        // The number of cuts below the playhead gives the clip being split, and the new clip
        // copies its flag. For example, points [10], removed [false, true] and playhead 15 give
        // points [10, 15], removed [false, true, true].
        int at = points.Count(x => x < position);
        bool wasRemoved = removed[at];
        points.Add(position);
        points.Sort();
        selected = points.IndexOf(position);
        removed.Insert(at, wasRemoved);
        Change();
    }

    public void Remove()
    {
        if (selected < 0 || selected >= points.Count) return;
        BeforeEdit?.Invoke(this, EventArgs.Empty);
        // Dropping a cut merges the clips on both sides, and the merged clip stays removed only if
        // both were, so removed [true, false] becomes [false].
        bool both = removed[selected] && removed[selected + 1];
        points.RemoveAt(selected);
        removed.RemoveAt(selected + 1);
        removed[selected] = both;
        selected = -1;
        Change();
    }

    public void ToggleClip()
    {
        // With no cuts there is a single clip, and this refuses to mark it removed.
        if (duration <= 0 || points.Count == 0) return;
        BeforeEdit?.Invoke(this, EventArgs.Empty);
        int clip = CurrentClip;
        removed[clip] = !removed[clip];
        Change();
    }

    public double? NextKeptStart()
    {
        // Clip i starts at cut i-1, so this returns the start time of the first kept clip after
        // the current one, or null when every later clip is removed.
        for (int i = CurrentClip + 1; i <= points.Count; i++)
            if (!removed[i]) return points[i - 1];
        return null;
    }

    int Hit(Point p)
    {
        // Only the handle band below the ruler counts, and the nearest cut within 10 px wins.
        if (p.Y < HandleZoneTop || p.Y > HandleZoneBottom) return -1;
        int best = -1;
        double bestD = HandleRadius;
        for (int i = 0; i < points.Count; i++)
        {
            double d = Math.Abs(X(points[i]) - p.X);
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    int HitWide(Point p)
    {
        // Unlike Hit, the band starts at 14, so a right-click on the ruler near a cut line also
        // finds that cut.
        if (p.Y < 14 || p.Y > HandleZoneBottom) return -1;
        int best = -1;
        double bestD = HandleRadius;
        for (int i = 0; i < points.Count; i++)
        {
            double d = Math.Abs(X(points[i]) - p.X);
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    void Seek(double time)
    {
        Set(time);
        SeekRequested?.Invoke(this, new SeekEventArgs(position));
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (duration <= 0) return;
        var ruler = new Rect(14, 24, W, 40);
        dc.DrawRoundedRectangle(Theme.Brush("Surface"), null, ruler, 6, 6);
        var edges = new List<double> { 0 };
        edges.AddRange(points);
        edges.Add(duration);
        var cross = new Pen(Theme.Brush("Error"), 1.2);
        dc.PushClip(new RectangleGeometry(ruler, 6, 6));
        // Removed clips get a red tint with diagonal hatching clipped to the segment. Kept clips
        // at odd indexes get an orange tint so that neighbours stand apart, and a clip shows its
        // label only when it is wider than 25 px.
        for (int i = 0; i < edges.Count - 1; i++)
        {
            double x1 = X(edges[i]), x2 = X(edges[i + 1]);
            var segment = new Rect(x1, 24, Math.Max(0, x2 - x1), 40);
            if (removed[i])
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(60, 255, 80, 80)), null, segment);
                dc.PushClip(new RectangleGeometry(segment));
                for (double x = x1 - 40; x < x1 + (x2 - x1); x += 8)
                    dc.DrawLine(cross, new Point(x, 64), new Point(x + 40, 24));
                dc.Pop();
            }
            else if (i % 2 == 1)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(70, 208, 110, 20)), null, segment);
            if (x2 - x1 > 25)
            {
                var t = new FormattedText($"{i + 1}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(Fonts.Inter, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 12, Theme.Brush("Text"), VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(t, new Point((x1 + x2) / 2 - t.Width / 2, 44 - t.Height / 2));
            }
        }
        dc.Pop();
        if (points.Count > 0)
        {
            int current = CurrentClip;
            double x1 = X(edges[current]), x2 = X(edges[current + 1]);
            dc.DrawRoundedRectangle(null, new Pen(Theme.Brush("Text"), 1.5),
                new Rect(x1 + 0.75, 24.75, Math.Max(0, x2 - x1 - 1.5), 38.5), 4, 4);
        }
        for (int i = 0; i < points.Count; i++)
        {
            double x = X(points[i]);
            var brush = i == selected ? Theme.Brush("Text") : Theme.Brush("Accent");
            dc.DrawLine(new Pen(brush, 3), new Point(x, 24), new Point(x, 68));
            dc.DrawRoundedRectangle(brush, null, new Rect(x - 6, 66, 12, 16), 3, 3);
        }
        double px = X(position);
        dc.DrawLine(new Pen(Theme.Brush("Text"), 2), new Point(px, HandleRadius), new Point(px, 66));
        dc.DrawEllipse(Theme.Brush("Text"), null, new Point(px, HandleRadius), 7, 7);
    }

    bool dragging, seeking, editSaved;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (duration <= 0) return;
        Focus();
        var p = e.GetPosition(this);
        selected = Hit(p);
        // A double click away from any handle moves the playhead there and cuts at that point.
        if (e.ClickCount == 2 && selected < 0)
        {
            Seek(T(p.X));
            Add();
            e.Handled = true;
            return;
        }
        CaptureMouse();
        dragging = selected >= 0;
        seeking = !dragging;
        editSaved = false;
        if (seeking) Seek(T(p.X));
        Change();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (dragging && IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
        {
            // BeforeEdit fires once per drag, on the first move only, so clicking a handle without
            // moving it records no edit.
            if (!editSaved) { BeforeEdit?.Invoke(this, EventArgs.Empty); editSaved = true; }
            // The cut stays at least 0.05 s from its neighbours and from the ends, so the order of
            // points, and with it the clip flags, stays valid.
            double lo = selected > 0 ? points[selected - 1] + 0.05 : 0.05;
            double hi = selected < points.Count - 1 ? points[selected + 1] - 0.05 : duration - 0.05;
            points[selected] = Math.Max(lo, Math.Min(hi, T(p.X)));
            Change();
        }
        else if (seeking && IsMouseCaptured)
            Seek(T(p.X));
        else Cursor = Hit(p) >= 0 ? Cursors.SizeWE : Cursors.Hand;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        dragging = false;
        seeking = false;
        editSaved = false;
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        // If no cut is near, selected becomes -1 and Remove does nothing.
        selected = HitWide(e.GetPosition(this));
        Remove();
    }
}
