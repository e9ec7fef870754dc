using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NordeTra;

/// <summary>
/// Compression : deux préréglages ou une taille cible par fichier. La clé suit la famille des
/// fichiers (images, PDF, audio, vidéo) ; les tailles sont estimées là où le code sait le faire.
/// </summary>
public partial class CompressDialog : Window
{
    /// <summary>
    /// Stays empty until Go_Click, for example "tool:compress-strong" or
    /// "tool:pcompress-target-512000".
    /// </summary>
    public string Key { get; private set; } = "";

    private readonly List<string> files;
    private readonly string family;
    private readonly long size0;
    private readonly DispatcherTimer debounce;
    private readonly ImageSession? session;
    private int token;
    /// <summary>
    /// Read by Guess on a pool thread while the UI thread sets it.
    /// </summary>
    private volatile bool closed;

    // Seuls les images et les PDF offrent une estimation.
    private bool Estimable => files.Count > 0 && family is "compress" or "pcompress";

    public CompressDialog(IReadOnlyList<string> input, bool video)
    {
        // Files that no longer exist are dropped before the family and sizes are computed.
        files = input.Where(File.Exists).ToList();
        // même ordre que Actions.ToolItemsBase : PDF, puis audio, sinon images
        family = video ? "vcompress" : files.All(PdfCompress.IsPdf) ? "pcompress"
            : files.All(AudioTools.IsAudio) ? "acompress" : "compress";
        size0 = files.Sum(f => new FileInfo(f).Length);
        // The image session exists only for a single image and is disposed on close.
        if (family == "compress" && files.Count == 1) session = new ImageSession(files[0]);
        debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // Each edit restarts the 400 ms timer, so only a pause in typing triggers an estimate.
        debounce.Tick += (s, e) => { debounce.Stop(); _ = EstimateTargetAsync(); };

        InitializeComponent();
        Ui.Prepare(this);
        Title = Lx.T("cmp_title");
        HeadingText.Text = Lx.T("cmp_title");
        if (files.Count == 1)
        {
            FileLabel.Text = Lx.T("cmp_file");
            NameText.Text = Path.GetFileName(files[0]);
        }
        else
        {
            FileLabel.Text = Lx.T("cmp_files", files.Count);
            NameText.Visibility = Visibility.Collapsed;
        }
        OrigLabel.Text = Lx.T("cmp_orig");
        OrigText.Text = Fmt.Size(size0);
        PresetLabel.Text = Lx.T("cmp_preset");
        BalancedRadio.Content = Lx.T("cmp_balanced");
        StrongRadio.Content = Lx.T("cmp_strong");
        TargetRadio.Content = Lx.T("cmp_target");
        UnitBox.Items.Add(Lx.T("unit_kb"));
        UnitBox.Items.Add(Lx.T("unit_mb"));
        // Defaults to MB when the first file is at least 1 MiB (1,048,576 bytes).
        UnitBox.SelectedIndex = files.Count > 0 && new FileInfo(files[0]).Length >= 1 << 20 ? 1 : 0;
        CancelButton.Content = Lx.T("btn_cancel");
        GoButton.Content = Lx.T("cmp_go");

        // This filter only narrows typing; TryTarget still validates the value.
        TargetBox.PreviewTextInput += (s, e) => e.Handled = !e.Text.All(c => char.IsDigit(c) || c is ',' or '.');
        TargetBox.GotKeyboardFocus += (s, e) => TargetRadio.IsChecked = true;
        TargetBox.TextChanged += (s, e) => OnTargetEdit();
        UnitBox.SelectionChanged += (s, e) => OnTargetEdit();
        Loaded += async (s, e) => await EstimatePresetsAsync();
        Closed += (s, e) => { closed = true; debounce.Stop(); session?.Dispose(); };
    }

    private string KeyFor(string level, long target) =>
        $"tool:{family}-" + (level == "target" ? $"target-{target}" : level);

    private bool TryTarget(out long bytes)
    {
        bytes = 0;
        // A comma is accepted as the decimal point, so "1,5" and "1.5" both parse.
        if (!double.TryParse(TargetBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            || !double.IsFinite(v) || v <= 0) return false;
        // 1.5 MB gives 1,572,864 bytes. A tiny value that rounds to 0 is rejected.
        bytes = (long)Math.Round(v * (UnitBox.SelectedIndex == 1 ? 1024 * 1024 : 1024));
        return bytes > 0;
    }

    // Somme des tailles estimées (hors du fil de l’interface) et si chaque fichier tient sous la cible.
    private (long Size, bool Fits) Guess(string level, long target)
    {
        long sum = 0;
        bool fits = true;
        foreach (var f in files)
        {
            // Stopping early leaves a partial sum, and callers discard it once closed is set.
            if (closed) break;
            // Only images and PDFs reach this point, because callers check Estimable first.
            long after = family == "compress"
                ? ImageTools.Estimate(f, KeyFor(level, target), WheelConfig.Settings!, session).After
                : level == "target" ? PdfCompress.TargetPreview(f, target).size
                : PdfCompress.Estimate(f, level == "strong" ? PdfCompress.Strong : PdfCompress.Light);
            // Fits is true only if every file fits the target on its own, not their sum.
            if (level == "target" && after > target) fits = false;
            sum += after;
        }
        return (sum, fits);
    }

    private void ShowEstimate(TextBlock block, (long Size, bool Fits) r)
    {
        block.Text = Lx.T("cmp_est", Fmt.Size(r.Size)) + (size0 > 0 ? $" ({Fmt.Delta(size0, r.Size)})" : "");
        block.SetResourceReference(TextBlock.ForegroundProperty, r.Fits ? "MutedBrush" : "WarnBrush");
    }

    private async Task EstimatePresetsAsync()
    {
        if (!Estimable) return;
        foreach (var (level, block) in new[] { ("balanced", BalancedEst), ("strong", StrongEst) })
        {
            block.Text = Lx.T("cmp_est", "…");
            try
            {
                // The target is ignored for presets because KeyFor keeps only the level.
                var r = await Task.Run(() => Guess(level, 0));
                if (closed) return;
                ShowEstimate(block, r);
            }
            catch { if (!closed) block.Text = "?"; }
        }
    }

    private void OnTargetEdit()
    {
        ErrorText.Text = "";
        TargetEst.Text = "";
        // Bumping the token makes any estimate still running drop its result.
        token++;
        if (!Estimable) return;
        debounce.Stop();
        debounce.Start();
    }

    private async Task EstimateTargetAsync()
    {
        // If the token has changed when the estimate returns, a newer edit exists and this result
        // is not shown.
        int my = ++token;
        if (!Estimable || !TryTarget(out long target)) return;
        TargetEst.Text = Lx.T("cmp_est", "…");
        TargetEst.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        try
        {
            var r = await Task.Run(() => Guess("target", target));
            if (!closed && my == token) ShowEstimate(TargetEst, r);
        }
        catch { if (!closed && my == token) TargetEst.Text = "?"; }
    }

    private void Go_Click(object sender, RoutedEventArgs e)
    {
        if (TargetRadio.IsChecked == true)
        {
            if (!TryTarget(out long target)) { ErrorText.Text = Lx.T("cmp_err"); return; }
            Key = KeyFor("target", target);
        }
        else Key = KeyFor(StrongRadio.IsChecked == true ? "strong" : "balanced", 0);
        // Setting DialogResult closes the dialog; Key is always set before this.
        DialogResult = true;
    }
}
