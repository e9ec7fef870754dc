/*
 * Lets the user choose a new width and height for an image and shows an estimated output file
 * size. The constructor reads the source dimensions, byte size and extension once, then wires the
 * two boxes so that editing one recomputes the other at the source aspect ratio. Each edit
 * restarts a 200 ms debounce timer whose tick runs EstimateAsync, which discards stale results by
 * comparing a token counter. The updating flag keeps programmatic text writes from re-entering
 * OnEdit. Save_Click validates with the same rules as the estimate and exposes the result through
 * W and H.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NordeTra;

/// <summary>
/// Lets the user pick the output size in pixels. When the target dimensions differ from the source,
/// the resulting file size is estimated.
/// </summary>
public partial class SizeDialog : Window
{
    /// <summary>
    /// Set only by Save_Click after TryRead succeeds, so they stay 0 unless the dialog is accepted.
    /// </summary>
    public int W { get; private set; }
    public int H { get; private set; }

    private readonly string file;
    /// <summary>
    /// These stay 0 when Inspect throws, and every aspect-ratio computation checks w0 &gt; 0
    /// &amp;&amp; h0 &gt; 0 first, so no division by zero occurs.
    /// </summary>
    private readonly int w0, h0;
    private readonly long size0;
    private readonly string ext = "?";
    private readonly DispatcherTimer debounce;
    private ResizeEstimator? estimator;
    /// <summary>
    /// Incremented at the start of every estimate; a result is applied only if the token is still
    /// the same after the await.
    /// </summary>
    private int token;
    /// <summary>
    /// True while the code itself writes WBox or HBox, so TextChanged does not recompute the other
    /// box and bounce back and forth.
    /// </summary>
    private bool updating;

    public SizeDialog(string path, int fileCount, int savedW, int savedH)
    {
        file = path;
        // Any Inspect failure is swallowed, and the dialog still opens with unknown dimensions and
        // extension "?".
        try
        {
            (w0, h0, size0, var e) = ImageTools.Inspect(path);
            ext = e.ToUpperInvariant();
        }
        catch { }
        InitializeComponent();
        Ui.Prepare(this);
        CurDims.Text = w0 > 0 ? $"{w0} x {h0} pixels" : Lx.T("size_unknown");
        CurSize.Text = size0 > 0 ? Fmt.Size(size0) : "";
        CurType.Text = ext;
        NewType.Text = ext;
        if (fileCount > 1) NoteText.Text = Lx.T("size_note", fileCount);
        int w = savedW, h = savedH;
        if (w0 > 0 && h0 > 0)
        {
            // A saved width wins over a saved height. For example, a saved width of 800 on a
            // 1920x1080 source gives h = round(800 * 1080 / 1920) = 450. With neither saved, the
            // source size is used; with an unknown source, the saved values pass through
            // unchanged.
            if (w > 0) h = (int)Math.Round(w * (double)h0 / w0);
            else if (h > 0) w = (int)Math.Round(h * (double)w0 / h0);
            else { w = w0; h = h0; }
        }
        updating = true;
        WBox.Text = w > 0 ? w.ToString() : "";
        HBox.Text = h > 0 ? h.ToString() : "";
        updating = false;
        foreach (var tb in new[] { WBox, HBox })
            tb.PreviewTextInput += (s, e) => e.Handled = !e.Text.All(char.IsDigit);
        WBox.TextChanged += (s, e) => OnEdit(true);
        HBox.TextChanged += (s, e) => OnEdit(false);
        debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // The timer stops itself, so each pause in typing triggers one estimate.
        debounce.Tick += (s, e) => { debounce.Stop(); _ = EstimateAsync(); };
        Loaded += (s, e) => { WBox.Focus(); WBox.SelectAll(); _ = EstimateAsync(); };
        Closed += (s, e) => { debounce.Stop(); estimator?.Dispose(); };
    }

    private void OnEdit(bool fromW)
    {
        if (updating) return;
        ErrorText.Text = "";
        if (w0 > 0 && h0 > 0)
        {
            var src = fromW ? WBox : HBox;
            var dst = fromW ? HBox : WBox;
            if (int.TryParse(src.Text, out int v) && v > 0)
            {
                // Example: on a 1920x1080 source, typing a height of 720 sets the width to
                // round(720 * 1920 / 1080) = 1280. Empty or zero input leaves the other box
                // unchanged.
                int r = (int)Math.Round(fromW ? v * (double)h0 / w0 : v * (double)w0 / h0);
                updating = true;
                dst.Text = r.ToString();
                updating = false;
            }
        }
        // Stop then Start restarts the full 200 ms interval on every keystroke.
        debounce.Stop();
        debounce.Start();
    }

    private bool TryRead(out int w, out int h)
    {
        h = 0;
        // h is pre-assigned because && may skip the second TryParse. Both sides must lie between
        // 16 and 20000 inclusive.
        return int.TryParse(WBox.Text, out w) && int.TryParse(HBox.Text, out h) && w >= 16 && h >= 16 && w <= 20000 && h <= 20000;
    }

    private async Task EstimateAsync()
    {
        // The token is taken before the validity check, so invalid input also invalidates an
        // estimate still in flight.
        int my = ++token;
        if (!TryRead(out int w, out int h))
        {
            NewDims.Text = "—"; NewSize.Text = ""; DeltaText.Text = "";
            return;
        }
        NewDims.Text = $"{w} x {h} pixels";
        // Identical to the source: the known size is shown without running the estimator.
        if (w == w0 && h == h0)
        {
            NewSize.Text = Fmt.Size(size0);
            DeltaText.Text = Lx.T("size_same");
            DeltaText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            return;
        }
        NewSize.Text = Lx.T("size_calc");
        DeltaText.Text = "";
        try
        {
            // Created on first need, reused for later sizes, and disposed in the Closed handler.
            estimator ??= new ResizeEstimator(file);
            long estimate = await estimator.EstimateAsync(w, h);
            // A newer estimate started during the await, so this result is dropped.
            if (my != token) return;
            NewSize.Text = Fmt.Size(estimate);
            // The comparison needs the original size, so it is skipped when Inspect failed.
            if (size0 > 0)
            {
                string d = Fmt.Delta(size0, estimate);
                if (estimate < size0)
                {
                    DeltaText.Text = Lx.T("size_lighter", d);
                    DeltaText.SetResourceReference(TextBlock.ForegroundProperty, "GoodBrush");
                }
                else if (estimate > size0)
                {
                    DeltaText.Text = Lx.T("size_heavier", d);
                    DeltaText.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
                }
                else
                {
                    DeltaText.Text = Lx.T("size_same");
                    DeltaText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                }
            }
        }
        catch
        {
            // A failure is shown only if no newer estimate has replaced this one.
            if (my == token) NewSize.Text = "?";
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!TryRead(out int w, out int h))
        {
            ErrorText.Text = Lx.T("size_err");
            return;
        }
        W = w; H = h; DialogResult = true;
    }
}
