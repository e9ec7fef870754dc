/*
 * Draws clips as rounded blocks whose widths follow each clip's length, overlaid with EditMedia
 * thumbnails or waveforms, a playhead and the total runtime. Positions are global: the sum of the
 * lengths of earlier clips plus an offset into the current one. XAt and TimeAt convert between
 * global time and x, using the layout from Blocks. Pressing the ruler strip or a block seeks; a
 * block press also selects, and a drag past 6 px becomes a reorder reported on release through
 * ReorderRequested.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NordeTra;

public sealed record EditClip(string File, double Start, double End) { public double Length => End - Start; }

public sealed class EditTimeline : FrameworkElement
{
    const double Left = 14, TrackTop = 28, TrackH = 64, Gap = 3, RulerH = 24;
    readonly List<EditClip> clips = [];
    int selected = -1, dragIdx = -1;
    double position, downX, dragX;
    bool seeking, dragging;
    public bool IsVideo { get; set; } = true;

    public event EventHandler<SeekEventArgs> SeekRequested;
    public event EventHandler SelectionChanged;
    public event Action<int, int> ReorderRequested;

    public IReadOnlyList<EditClip> Clips => clips;
    public int Selected => selected;
    public double Position => position;
    public double Total => clips.Sum(c => c.Length);

    public EditTimeline()
    {
        Height = 114; MinHeight = Height; Focusable = true;
        ClipToBounds = true;
    }

    public void SetClips(IEnumerable<EditClip> list, int sel)
    {
        clips.Clear(); clips.AddRange(list);
        // Selection is clamped into range, or -1 when empty; position is re-clamped to the new
        // total.
        selected = clips.Count == 0 ? -1 : Math.Clamp(sel, 0, clips.Count - 1);
        position = Math.Clamp(position, 0, Total);
        InvalidateVisual();
    }

    public void SetPosition(double t) { position = Math.Clamp(t, 0, Total); InvalidateVisual(); }

    public void Select(int i)
    {
        selected = clips.Count == 0 ? -1 : Math.Clamp(i, 0, clips.Count - 1);
        InvalidateVisual(); SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Width left for blocks after both side margins and every gap, never below 1.
    /// </summary>
    double InnerW => Math.Max(1, ActualWidth - Left * 2 - Gap * Math.Max(0, clips.Count - 1));

    (double x, double w)[] Blocks()
    {
        var b = new (double, double)[clips.Count];
        var total = Total; double x = Left;
        for (int i = 0; i < clips.Count; i++)
        {
            // With ActualWidth 614 and clips of 10, 20 and 30 s, InnerW is 580, so widths are
            // about 96.7, 193.3 and 290, at x 14, 113.7 and 310; all-zero lengths split InnerW
            // evenly.
            var w = total > 0 ? clips[i].Length / total * InnerW : InnerW / Math.Max(1, clips.Count);
            b[i] = (x, w); x += w + Gap;
        }
        return b;
    }

    double XAt(double global, (double x, double w)[] blocks)
    {
        double acc = 0;
        for (int i = 0; i < clips.Count; i++)
        {
            var len = clips[i].Length;
            // Times past the end fall into the last block and clamp to its right edge; global 15 s
            // in the layout above is a quarter into the 20 s clip, so x ≈ 113.7 + 48.3 = 162.
            if (global < acc + len || i == clips.Count - 1)
                return blocks[i].x + (len > 0 ? Math.Clamp((global - acc) / len, 0, 1) * blocks[i].w : 0);
            acc += len;
        }
        return Left;
    }

    double TimeAt(double x)
    {
        if (clips.Count == 0) return 0;
        var blocks = Blocks();
        double acc = 0;
        for (int i = 0; i < clips.Count; i++)
        {
            var (bx, bw) = blocks[i];
            // Each gap is split at its midpoint between its neighbours; x beyond the last block
            // clamps to the end of the last clip.
            if (x < bx + bw + Gap / 2 || i == clips.Count - 1)
                return acc + (bw > 0 ? Math.Clamp((x - bx) / bw, 0, 1) * clips[i].Length : 0);
            acc += clips[i].Length;
        }
        return acc;
    }

    int HitBlock(double x)
    {
        var blocks = Blocks();
        for (int i = 0; i < blocks.Length; i++)
            if (x >= blocks[i].x && x <= blocks[i].x + blocks[i].w) return i;
        return -1;
    }

    int DropIndex(double x, (double x, double w)[] blocks)
    {
        int idx = 0;
        for (int i = 0; i < blocks.Length; i++)
        {
            if (i == dragIdx) continue;
            // Counts the other blocks whose centre lies left of x, an index into the list without
            // the dragged clip; dragging clip 0 just past clip 1's centre gives 1.
            if (blocks[i].x + blocks[i].w / 2 < x) idx++;
        }
        return idx;
    }

    double InsertX(int to, (double x, double w)[] blocks)
    {
        // Position among remaining blocks; `to` is relative to that list.
        var others = new List<(double x, double w)>();
        for (int i = 0; i < blocks.Length; i++) if (i != dragIdx) others.Add(blocks[i]);
        if (others.Count == 0) return Left;
        // At either end the line sits half a gap plus a pixel outside the outer block; otherwise
        // it sits midway across the gap.
        if (to <= 0) return others[0].x - Gap / 2 - 1;
        if (to >= others.Count) { var l = others[^1]; return l.x + l.w + Gap / 2 + 1; }
        var a = others[to - 1]; var c = others[to];
        return (a.x + a.w + c.x) / 2;
    }

    /// <summary>
    /// Hours appear only from one hour up; negative times show as 0:00.
    /// </summary>
    static string Time(double t) { var s = TimeSpan.FromSeconds(Math.Max(0, t)); return s.ToString(t >= 3600 ? @"h\:mm\:ss" : @"m\:ss"); }

    FormattedText Label(string text, double size, Brush brush) => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(Fonts.Inter, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        // The transparent fill makes the whole element hit-testable, so presses in gaps and on the
        // ruler reach the mouse handlers.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (clips.Count == 0) return;
        var blocks = Blocks();
        var dim = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
        var surface = Theme.Brush("Surface");
        for (int i = 0; i < clips.Count; i++)
        {
            var clip = clips[i];
            var (bx, bw) = blocks[i];
            var rect = new Rect(bx, TrackTop, Math.Max(2, bw), TrackH);
            dc.DrawRoundedRectangle(surface, null, rect, 6, 6);
            // Clipping keeps the thumbnails, waveform and label inside the rounded block; the
            // border is drawn after Pop so it is not clipped.
            dc.PushClip(new RectangleGeometry(rect, 6, 6));
            var info = EditMedia.Get(clip.File);
            // With IsVideo false, a clip whose peaks have not loaded shows only its surface and
            // label.
            if (info != null && IsVideo) DrawThumbs(dc, info, clip, rect);
            else if (info?.Peaks != null) DrawWave(dc, info, clip, rect);
            // Index and runtime so users can tell which cut is which.
            dc.DrawRectangle(dim, null, new Rect(rect.X, rect.Y, Math.Min(rect.Width, 74), 18));
            var label = Label($"{i + 1} · {Time(clip.Length)}", 11, Brushes.White);
            dc.DrawText(label, new Point(rect.X + 5, rect.Y + 2));
            dc.Pop();
            var isSel = i == selected;
            dc.DrawRoundedRectangle(null, new Pen(isSel ? Theme.Brush("Accent") : Theme.Brush("Stroke"), isSel ? 2.5 : 1), rect, 6, 6);
        }
        // Drop preview while dragging: show what the strip will be.
        if (dragging && dragIdx >= 0 && dragIdx < blocks.Length)
        {
            var w = blocks[dragIdx].w;
            var ghost = new Rect(dragX - w / 2, RulerH, w, 72);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(70, 208, 110, 20)), new Pen(Theme.Brush("Accent"), 2), ghost, 6, 6);
            var insertX = InsertX(DropIndex(dragX, blocks), blocks);
            var halo = new Pen(new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), 6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            var line = new Pen(Brushes.White, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            dc.DrawLine(halo, new Point(insertX, 18), new Point(insertX, TrackTop + TrackH + 10));
            dc.DrawLine(line, new Point(insertX, 18), new Point(insertX, TrackTop + TrackH + 10));
        }
        // Playhead with round cap.
        var px = XAt(position, blocks);
        dc.DrawLine(new Pen(Theme.Brush("Text"), 2), new Point(px, TrackTop - 18), new Point(px, TrackTop + TrackH + 4));
        dc.DrawEllipse(Theme.Brush("Text"), null, new Point(px, TrackTop - 18), 7, 7);
        var total = Label(Time(Total), 11, Theme.Brush("Muted"));
        dc.DrawText(total, new Point(Math.Max(Left, ActualWidth - Left - total.Width), TrackTop + TrackH + 5));
    }

    void DrawThumbs(DrawingContext dc, MediaInfo info, EditClip c, Rect rect)
    {
        double aspect = 16.0 / 9;
        // Tile aspect comes from the first loaded thumbnail and stays 16:9 until one loads; at
        // TrackH 64 that gives tiles about 113.8 px wide, never narrower than 30.
        foreach (var th in info.Thumbs) if (th != null && th.PixelHeight > 0) { aspect = (double)th.PixelWidth / th.PixelHeight; break; }
        var tileW = Math.Max(30, TrackH * aspect);
        for (double x = rect.X; x < rect.Right; x += tileW)
        {
            var w = Math.Min(tileW, rect.Right - x);
            // The source time under the tile's centre, divided by Step, picks a thumbnail slot.
            var t = c.Start + (x + w / 2 - rect.X) / rect.Width * c.Length;
            var idx = info.Thumbs.Length == 0 ? -1 : Math.Clamp((int)(t / info.Step), 0, info.Thumbs.Length - 1);
            BitmapSource th = idx >= 0 ? info.Thumbs[idx] : null;
            // Empty slots fall back to the nearest loaded neighbour, checking the earlier one
            // first at each distance.
            for (int r = 1; th == null && r < info.Thumbs.Length; r++)
            {
                th = idx - r >= 0 ? info.Thumbs[idx - r] : null;
                th ??= idx + r < info.Thumbs.Length ? info.Thumbs[idx + r] : null;
            }
            if (th == null) continue;
            dc.PushClip(new RectangleGeometry(new Rect(x, rect.Y, w, rect.Height)));
            // The image is drawn at full tile width and then clipped, so a partial last tile is
            // cropped rather than squeezed.
            dc.DrawImage(th, new Rect(x, rect.Y, tileW, rect.Height));
            dc.Pop();
        }
    }

    void DrawWave(DrawingContext dc, MediaInfo info, EditClip c, Rect rect)
    {
        var peaks = info.Peaks;
        var pen = new Pen(Theme.Brush("Accent"), 1.5);
        var mid = rect.Y + rect.Height / 2;
        for (double x = rect.X + 1; x < rect.Right; x += 3)
        {
            var ta = c.Start + (x - rect.X) / rect.Width * c.Length;
            var tb = c.Start + (x + 3 - rect.X) / rect.Width * c.Length;
            // Buckets span the whole file linearly: with 60 s and 1200 peaks, 30.5 s reads bucket
            // 610; ib is never below ia, so each bar reads at least one bucket.
            int ia = Math.Clamp((int)(ta / info.Duration * peaks.Length), 0, peaks.Length - 1);
            int ib = Math.Clamp((int)(tb / info.Duration * peaks.Length), ia, peaks.Length - 1);
            float m = 0; for (int i = ia; i <= ib; i++) if (peaks[i] > m) m = peaks[i];
            // Bars are at least 1.5 px tall, and at full scale they leave 4 px above and below.
            var h = Math.Max(1.5, m * (rect.Height - 8));
            dc.DrawLine(pen, new Point(x, mid - h / 2), new Point(x, mid + h / 2));
        }
    }

    void SeekTo(double x) { position = Math.Clamp(TimeAt(x), 0, Total); InvalidateVisual(); SeekRequested?.Invoke(this, new SeekEventArgs(position)); }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (clips.Count == 0) return;
        Focus();
        var p = e.GetPosition(this);
        // Capture keeps moves and the release arriving here after the pointer leaves the element.
        CaptureMouse();
        if (p.Y < RulerH) { seeking = true; SeekTo(p.X); }
        else
        {
            var i = HitBlock(p.X);
            if (i >= 0)
            {
                // Press selects and seeks; an actual drag past the threshold turns it into a reorder.
                dragIdx = i; downX = p.X; dragging = false;
                if (i != selected) { selected = i; SelectionChanged?.Invoke(this, EventArgs.Empty); }
                SeekTo(p.X);
            }
        }
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // Without capture the pointer is only hovering, so only the cursor changes.
        if (!IsMouseCaptured) { Cursor = Cursors.Hand; return; }
        // Ruler presses scrub on every move; a block press becomes a drag once the pointer is more
        // than 6 px from downX, and it stays a drag after that.
        if (seeking) SeekTo(p.X);
        else if (dragIdx >= 0 && (dragging || Math.Abs(p.X - downX) > 6)) { dragging = true; dragX = p.X; InvalidateVisual(); }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        if (dragging && dragIdx >= 0)
        {
            int to = DropIndex(p.X, Blocks());
            int from = dragIdx;
            // to counts positions without the dragged clip, so to == from would drop it where it
            // already sits and raises no event.
            if (to != from) ReorderRequested?.Invoke(from, to);
        }
        ReleaseMouseCapture();
        seeking = false; dragging = false; dragIdx = -1;
        InvalidateVisual();
    }
}
