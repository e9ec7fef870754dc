/*
 * Implements an interactive crop tool. CropCanvas draws a picture (or a bare overlay) scaled to
 * fit and keeps a selection rectangle in picture pixels. The mouse can move that selection, resize
 * it from eight handles or draw a new one, optionally locked to an aspect ratio, and a ×4 loupe
 * appears on corner handles. CropDialog opens the file through ImageSession on a worker task and
 * gives the canvas a preview no larger than 2400 px per side together with the real dimensions.
 * After each selection change it shows whole-pixel values and, after a 250 ms debounce, an
 * estimated output size from encoding the crop. Confirming stores the selection as a
 * "tool:crop-X-Y-W-H" key, which CropTools.Run later parses to crop the full file and write a new
 * "_crop" file.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ImageMagick;

namespace NordeTra;
/// <summary>Handles and loupe shown directly on the picture, like a photo editor.</summary>
public sealed class CropCanvas : FrameworkElement
{
    BitmapSource? image;
    bool overlay;
    /// <summary>
    /// Size of the full picture, not of the preview; selection, down and anchor are all in these
    /// pixel units.
    /// </summary>
    double iw, ih;
    Rect selection;
    double? ratio;
    /// <summary>
    /// down is the press point in picture pixels; anchor is the fixed point for a corner resize or
    /// for drawing a new selection.
    /// </summary>
    Point down, anchor;
    /// <summary>
    /// Selection at press time; move and edge drags are computed from it plus the pointer, so
    /// repeated moves do not accumulate rounding.
    /// </summary>
    Rect before;
    /// <summary>
    /// mode is -1 when idle, 0-3 for corners, 4-7 for edge midpoints, 8 for moving and 9 for
    /// drawing anew; hover holds the handle under the idle pointer or -1.
    /// </summary>
    int mode = -1, hover = -1;

    public event EventHandler? SelectionChanged;
    public Rect Selection => selection;

    public CropCanvas()
    {
        ClipToBounds = true;
        Focusable = true;
    }

    public void Load(BitmapSource src, int width, int height)
    {
        image = src; iw = width; ih = height;
        // Default selection is centered and covers 80% of each side, e.g. 1000×500 gives (100, 50,
        // 800, 400).
        selection = new(width * 0.1, height * 0.1, width * 0.8, height * 0.8);
        Changed();
    }

    /// <summary>Selection over an on-canvas overlay (no picture).</summary>
    public void LoadOverlay(int width, int height)
    {
        image = null;
        overlay = true;
        iw = width; ih = height;
        selection = new(width * 0.1, height * 0.1, width * 0.8, height * 0.8);
        Changed();
    }

    public void SetRatio(double? value)
    {
        ratio = value;
        // Before any load, the ratio is only stored; it still governs later drags.
        if (iw <= 0) return;
        if (value is double r)
        {
            double w = selection.Width, h = selection.Height;
            // Shrinks the side that is too long while keeping the center, e.g. 800×400 with r = 1
            // becomes 400×400 moved right by 200.
            if (w / h > r) w = h * r; else h = w / r;
            selection = Bound(new Rect(selection.X + (selection.Width - w) / 2,
                selection.Y + (selection.Height - h) / 2, w, h));
        }
        Changed();
    }

    /// <summary>Ratio chips (free, 1:1, 16:9…) into <paramref name="ratios"/>; one checked at a time.</summary>
    public void AddRatioChips(Panel ratios)
    {
        bool en = Lx.Lang == "en";
        foreach (var (label, value) in new (string, double?)[]
        {
            (en ? "Free" : "Libre", null), ("1:1", 1), ("16:9", 16.0 / 9), ("9:16", 9.0 / 16), ("4:3", 4.0 / 3), ("3:4", 3.0 / 4)
        })
        {
            // The Free chip starts checked, matching a null ratio.
            var chip = new ToggleButton { Content = label, Style = (Style)FindResource("RatioChip"), Margin = new Thickness(0, 0, 6, 6), IsChecked = value is null };
            chip.Click += (_, _) =>
            {
                // Unchecks every other chip so the panel behaves like a radio group.
                foreach (ToggleButton other in ratios.Children) other.IsChecked = ReferenceEquals(other, chip);
                SetRatio(value);
            };
            ratios.Children.Add(chip);
        }
    }

    /// <summary>Selection in whole pixels of the picture.</summary>
    public (int x, int y, int width, int height) Values()
    {
        var s = selection;
        // Local iw and ih shadow the fields as truncated integers.
        int iw = (int)this.iw, ih = (int)this.ih;
        // Rounds, then clamps so that the origin is inside the picture and the size is at least 1
        // and does not pass the right or bottom edge, e.g. iw 1000 and X 999.7 give x 999 and
        // width 1.
        int x = Math.Clamp((int)Math.Round(s.X), 0, Math.Max(0, iw - 1));
        int y = Math.Clamp((int)Math.Round(s.Y), 0, Math.Max(0, ih - 1));
        int width = Math.Clamp((int)Math.Round(s.Width), 1, Math.Max(1, iw - x));
        int height = Math.Clamp((int)Math.Round(s.Height), 1, Math.Max(1, ih - y));
        return (x, y, width, height);
    }

    /// <summary>
    /// Uniform fit factor, e.g. an 800×600 control and a 4000×3000 picture give 0.2; the 1e-5 floor
    /// keeps divisions in Pixel finite before layout.
    /// </summary>
    double Scale => iw <= 0 || ih <= 0 ? 1 : Math.Max(1e-5, Math.Min(ActualWidth / iw, ActualHeight / ih));
    /// <summary>
    /// Centers the scaled picture, leaving equal margins on the shorter-fitting axis.
    /// </summary>
    Point Offset => new((ActualWidth - iw * Scale) / 2, (ActualHeight - ih * Scale) / 2);
    Point Screen(Point p) => new(Offset.X + p.X * Scale, Offset.Y + p.Y * Scale);
    /// <summary>
    /// Clamps to the picture, so a pointer in the margins maps to the nearest edge.
    /// </summary>
    Point Pixel(Point p) => new(Math.Clamp((p.X - Offset.X) / Scale, 0, iw), Math.Clamp((p.Y - Offset.Y) / Scale, 0, ih));
    Rect Bound(Rect r)
    {
        // Keeps the size between 1 and the picture size, then shifts the origin so that the whole
        // rectangle lies inside without changing its size.
        double w = Math.Clamp(r.Width, 1, iw), h = Math.Clamp(r.Height, 1, ih);
        return new(Math.Clamp(r.X, 0, iw - w), Math.Clamp(r.Y, 0, ih - h), w, h);
    }

    /// <summary>
    /// Corners run clockwise from top-left (0-3), then midpoints top, right, bottom, left (4-7);
    /// corner n faces corner (n + 2) % 4.
    /// </summary>
    Point Handle(int n) => n switch
    {
        0 => selection.TopLeft, 1 => selection.TopRight, 2 => selection.BottomRight, 3 => selection.BottomLeft,
        4 => new(selection.X + selection.Width / 2, selection.Top), 5 => new(selection.Right, selection.Y + selection.Height / 2),
        6 => new(selection.X + selection.Width / 2, selection.Bottom), _ => new(selection.Left, selection.Y + selection.Height / 2),
    };

    /// <summary>
    /// Tests a 20-px square around each handle in screen coordinates; the first match wins, so
    /// corners beat midpoints when a small selection makes them overlap.
    /// </summary>
    int Hit(Point p)
    {
        for (int i = 0; i < 8; i++)
        {
            var h = Screen(Handle(i));
            if (Math.Abs(h.X - p.X) < 10 && Math.Abs(h.Y - p.Y) < 10) return i;
        }
        return -1;
    }

    void Changed()
    {
        InvalidateVisual();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole element makes it receive mouse input even where
        // nothing else is drawn.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (image is null && !overlay) return;
        var full = new Rect(Offset.X, Offset.Y, iw * Scale, ih * Scale);
        var sel = new Rect(Screen(selection.TopLeft), Screen(selection.BottomRight));
        if (image is not null) dc.DrawImage(image, full);
        // Darkens everything outside the selection by subtracting it from the picture area.
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(145, 0, 0, 0)), null,
            new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(sel)));
        var third = new Pen(new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)), 1);
        // Rule-of-thirds guides at one and two thirds of each side.
        for (int i = 1; i <= 2; i++)
        {
            dc.DrawLine(third, new Point(sel.X + sel.Width * i / 3, sel.Top), new Point(sel.X + sel.Width * i / 3, sel.Bottom));
            dc.DrawLine(third, new Point(sel.Left, sel.Y + sel.Height * i / 3), new Point(sel.Right, sel.Y + sel.Height * i / 3));
        }
        var accent = Theme.Brush("Accent");
        dc.DrawRectangle(null, new Pen(accent, 2), sel);
        for (int i = 0; i < 8; i++)
        {
            var h = Screen(Handle(i));
            dc.DrawRoundedRectangle(Brushes.White, new Pen(accent, 1), new Rect(h.X - 5, h.Y - 5, 10, 10), 2, 2);
        }
        // The loupe follows the corner being dragged, otherwise the hovered corner.
        int loupe = mode is >= 0 and < 4 ? mode : hover;
        if (image is null) return;
        // Only corners get a loupe, and only when the canvas is larger than 140 px both ways.
        if (loupe is < 0 or >= 4 || ActualWidth <= 140 || ActualHeight <= 140) return;
        var pt = Handle(loupe);
        var sp = Screen(pt);
        // Places the 52-px-radius loupe 85 px up-right of the handle, flips it left or down when
        // it would leave the canvas, then clamps it.
        double cx = sp.X + 85, cy = sp.Y - 85;
        if (cx + 52 > ActualWidth) cx = sp.X - 85;
        if (cy < 52) cy = sp.Y + 85;
        cx = Math.Clamp(cx, 52, ActualWidth - 52);
        cy = Math.Clamp(cy, 52, ActualHeight - 52);
        // Magnifies four times the displayed scale and offsets the picture so the handle point
        // lands at the loupe center.
        double z = Scale * 4;
        dc.PushClip(new EllipseGeometry(new Point(cx, cy), 52, 52));
        dc.DrawRectangle(Theme.Brush("Surface"), null, new Rect(cx - 52, cy - 52, 104, 104));
        dc.DrawImage(image, new Rect(cx - pt.X * z, cy - pt.Y * z, iw * z, ih * z));
        dc.Pop();
        dc.DrawEllipse(null, new Pen(accent, 3), new Point(cx, cy), 52, 52);
        dc.DrawLine(new Pen(Brushes.White, 1), new Point(cx - 12, cy), new Point(cx + 12, cy));
        dc.DrawLine(new Pen(Brushes.White, 1), new Point(cx, cy - 12), new Point(cx, cy + 12));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (image is null && !overlay) return;
        Point p = e.GetPosition(this);
        before = selection;
        down = Pixel(p);
        mode = Hit(p);
        // A press away from the handles moves the selection if it lands inside and starts a new
        // one anchored at the press point otherwise.
        if (mode < 0) { mode = selection.Contains(down) ? 8 : 9; anchor = down; }
        else if (mode < 4) anchor = Handle((mode + 2) % 4);
        // Capturing keeps the drag going when the pointer leaves the element.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (image is null && !overlay) return;
        var p = e.GetPosition(this);
        // Without a capture this is only hover feedback: cursor shape and loupe.
        if (!IsMouseCaptured)
        {
            hover = Hit(p);
            Cursor = hover is 0 or 2 ? Cursors.SizeNWSE : hover is 1 or 3 ? Cursors.SizeNESW
                : hover is 4 or 6 ? Cursors.SizeNS : hover is 5 or 7 ? Cursors.SizeWE
                : selection.Contains(Pixel(p)) ? Cursors.SizeAll : Cursors.Cross;
            InvalidateVisual();
            return;
        }
        var c = Pixel(p);
        // Move shifts before by the pointer delta; Bound stops it at the picture edges without
        // resizing.
        if (mode == 8) selection = Bound(new Rect(before.X + c.X - down.X, before.Y + c.Y - down.Y, before.Width, before.Height));
        else if (mode is < 4 or 9)
        {
            // The rectangle spans anchor to pointer; the signs let the pointer cross the anchor
            // and flip the quadrant.
            double dx = Math.Abs(c.X - anchor.X), dy = Math.Abs(c.Y - anchor.Y);
            int sx = c.X >= anchor.X ? 1 : -1, sy = c.Y >= anchor.Y ? 1 : -1;
            if (ratio is double r)
            {
                // Trims the longer side to the ratio, then k shrinks both so they reach no further
                // than the picture edge from the anchor, e.g. anchor (100, 100), r 1 and pointer
                // (400, 250) give 150×150.
                if (dx / Math.Max(0.001, dy) > r) dx = dy * r; else dy = dx / r;
                double k = Math.Min(1.0, Math.Min((sx > 0 ? iw - anchor.X : anchor.X) / Math.Max(dx, 0.001),
                    (sy > 0 ? ih - anchor.Y : anchor.Y) / Math.Max(dy, 0.001)));
                dx *= k; dy *= k;
            }
            // Drags under one pixel leave the selection unchanged.
            if (dx >= 1 && dy >= 1)
                selection = Bound(new Rect(sx > 0 ? anchor.X : anchor.X - dx, sy > 0 ? anchor.Y : anchor.Y - dy, dx, dy));
        }
        else
        {
            // Edge drags move only one side of before and keep it at least 1 px from the opposite
            // side.
            double left = before.Left, top = before.Top, right = before.Right, bottom = before.Bottom;
            if (mode == 4) top = Math.Min(bottom - 1, c.Y);
            if (mode == 6) bottom = Math.Max(top + 1, c.Y);
            if (mode == 5) right = Math.Max(left + 1, c.X);
            if (mode == 7) left = Math.Min(right - 1, c.X);
            double w = right - left, h = bottom - top;
            if (ratio is double r)
            {
                if (mode is 5 or 7)
                {
                    // With a ratio, the width is capped so that the height, centered on the old
                    // vertical center, fits above and below; the opposite edge stays fixed.
                    w = Math.Min(w, 2 * Math.Min(before.Y + before.Height / 2, ih - before.Y - before.Height / 2) * r);
                    h = w / r;
                    top = before.Y + before.Height / 2 - h / 2; left = mode == 7 ? before.Right - w : before.Left;
                }
                else
                {
                    // Mirror of the case above: the height is capped so that the width, centered
                    // on the old horizontal center, fits left and right.
                    h = Math.Min(h, 2 * Math.Min(before.X + before.Width / 2, iw - before.X - before.Width / 2) / r);
                    w = h * r; left = before.X + before.Width / 2 - w / 2; top = mode == 4 ? before.Bottom - h : before.Top;
                }
            }
            selection = Bound(new Rect(left, top, Math.Max(1, w), Math.Max(1, h)));
        }
        Changed();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Resetting mode ends the drag loupe; Changed repaints and notifies once more.
        if (IsMouseCaptured) { ReleaseMouseCapture(); mode = -1; Changed(); }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Clearing hover hides the hover loupe once the pointer leaves.
        hover = -1;
        InvalidateVisual();
    }
}

public partial class CropDialog : Window
{
    readonly string file;
    /// <summary>
    /// Stays empty unless Apply succeeds.
    /// </summary>
    public string Key { get; private set; } = "";
    int iw, ih;
    long bytes;
    ImageSession? session;
    /// <summary>
    /// Bumped on every selection change; an estimate started under an older value is discarded.
    /// </summary>
    int version;
    /// <summary>
    /// running allows one estimate at a time; closed stops work once the window is gone.
    /// </summary>
    bool running, closed;
    readonly DispatcherTimer delay;

    public CropDialog(string path)
    {
        file = path;
        InitializeComponent();
        Ui.Prepare(this);
        Height = Math.Min(680, SystemParameters.WorkArea.Height);
        NameText.Text = Path.GetFileName(path);
        bool en = Lx.Lang == "en";
        FileLabel.Text = en ? "File" : "Fichier";
        OriginalLabel.Text = en ? "Original size" : "Taille originale";
        SelectionLabel.Text = en ? "Selection" : "Sélection";
        Hint.Text = en ? "Drag the handles or draw a new selection. Corner magnifier: ×4."
            : "Déplace les poignées ou trace une sélection. Loupe sur les coins : ×4.";
        Cropper.AddRatioChips(Ratios);
        delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Debounce: each selection change restarts the 250 ms timer, so estimating waits for a
        // pause.
        delay.Tick += async (_, _) => { delay.Stop(); await Estimate(); };
        Cropper.SelectionChanged += (_, _) => { version++; UpdateInfo(); delay.Stop(); delay.Start(); };
        Loaded += async (_, _) => await Init();
        // Disposes the session after close; later callbacks check closed before using it.
        Closed += (_, _) => { closed = true; delay.Stop(); session?.Dispose(); };
    }

    async Task Init()
    {
        try
        {
            session = new ImageSession(file);
            // Decoding, resizing and JPEG encoding run on a worker; the bitmap is frozen so the UI
            // thread may use it, and w and h are read before the resize so the canvas works in
            // full-size pixels.
            var (width, height, preview) = await Task.Run(() =>
            {
                using var im = session.Clone();
                int w = (int)im.Width, h = (int)im.Height;
                if (Math.Max(w, h) > 2400) im.Resize(new MagickGeometry("2400x2400"));
                byte[] jpg = im.ToByteArray(MagickFormat.Jpg);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using var stream = new MemoryStream(jpg);
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
                bmp.Freeze();
                return (w, h, bmp);
            });
            // The window closed while loading, so the controls are not updated.
            if (closed) return;
            iw = width; ih = height;
            bytes = new FileInfo(file).Length;
            Original.Text = $"{iw} × {ih} px · {Fmt.Size(bytes)}";
            Cropper.Load(preview, iw, ih);
            Load.Visibility = Visibility.Collapsed;
            SaveButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            Load.Visibility = Visibility.Collapsed;
            ErrorText.Text = ex.Message;
        }
    }

    void UpdateInfo()
    {
        if (iw <= 0) return;
        var (x, y, width, height) = Cropper.Values();
        SelectionText.Text = $"{width} × {height} px · x {x}, y {y}";
        // Placeholder until the debounced estimate replaces it.
        Weight.Text = Fmt.Size(bytes) + " → …";
    }

    async Task Estimate()
    {
        if (session is null || iw <= 0 || closed) return;
        // Instead of overlapping, a busy estimate retries after another delay.
        if (running) { delay.Start(); return; }
        running = true;
        int token = version;
        var (x, y, width, height) = Cropper.Values();
        try
        {
            long output = await Task.Run(() =>
            {
                using var im = session.Clone();
                // Encodes the real crop of a full-size clone in the output format and measures the
                // bytes.
                return CropTools.EncodeCrop(im, x, y, width, height, ImageTools.OutExt(file)).Length;
            });
            if (!closed && token == version) Weight.Text = $"{Fmt.Size(bytes)} → ≈ {Fmt.Size(output)} ({Fmt.Delta(bytes, output)})";
        }
        catch { if (!closed && token == version) Weight.Text = Fmt.Size(bytes) + " → ?"; }
        finally
        {
            running = false;
            // If the selection changed during the run, one more estimate is scheduled.
            if (!closed && token != version) delay.Start();
        }
    }

    void Apply(object sender, RoutedEventArgs e)
    {
        if (iw <= 0) return;
        var (x, y, width, height) = Cropper.Values();
        // Rejects selections under 2 px on either side.
        if (width < 2 || height < 2) { ErrorText.Text = Lx.T("crop_err"); return; }
        // The key carries the crop in full-size pixels for CropTools.Run.
        Key = $"tool:crop-{x}-{y}-{width}-{height}";
        DialogResult = true;
    }
}

static class CropTools
{
    /// <summary>Crops the image and re-encodes it.</summary>
    public static byte[] EncodeCrop(MagickImage im, int x, int y, int width, int height, string ext)
    {
        // Clamps against the actual image with the same rules as Values, since the key may
        // describe another size.
        x = Math.Clamp(x, 0, (int)im.Width - 1);
        y = Math.Clamp(y, 0, (int)im.Height - 1);
        width = Math.Clamp(width, 1, (int)im.Width - x);
        height = Math.Clamp(height, 1, (int)im.Height - y);
        im.Crop(new MagickGeometry(x, y, (uint)width, (uint)height));
        // ResetPage drops the page offset that the crop leaves on the image.
        im.ResetPage();
        ImageTools.ApplyQuality(im, ext);
        return ImageTools.BytesOf(im, ext);
    }

    /// <summary>Runs the crop preset (<c>tool:crop-X-Y-W-H</c>) on one file.</summary>
    public static ToolOutcome Run(string src, string key, AppSettings settings)
    {
        // Splits the text after the prefix into X, Y, W and H; Values never yields negatives, so
        // '-' serves only as separator.
        string[] values = key["tool:crop-".Length..].Split('-');
        string ext = ImageTools.OutExt(src);
        long input = new FileInfo(src).Length;
        using var im = MagickHelper.OpenImage(src);
        // The orientation tag is applied before cropping, so the coordinates are applied to the
        // image after it has been oriented.
        im.AutoOrient();
        byte[] data = EncodeCrop(im, int.Parse(values[0]), int.Parse(values[1]),
            int.Parse(values[2]), int.Parse(values[3]), ext);
        string outDir = Converter.OutputDirFor(src, false, settings);
        // Adds "_crop" to the name, and UniquePath picks a path in the output folder for it.
        string output = Converter.UniquePath(outDir, Path.GetFileNameWithoutExtension(src) + "_crop", ext);
        File.WriteAllBytes(output, data);
        return new ToolOutcome(output, input, data.Length, false, null);
    }
}
