/*
 * Lets the user place a crop rectangle, in video pixels, over a playing video and returns it as a
 * vcrop key. Loaded runs Init, which finds ffmpeg, reads the displayed size (already swapped for
 * 90° rotations), sizes the overlay and only then gives the player its source. The player's open,
 * fail and end handlers then drive playback. On failure a still frame from ffmpeg replaces the
 * player. The closed flag stops async work from touching the window after it closes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NordeTra;

/// <summary>
/// Recadrage vidéo : la sélection se place sur la vidéo en lecture, en pixels de la vidéo.
/// Quand Windows ne sait pas la lire, une image fixe tirée par FFmpeg la remplace.
/// </summary>
public partial class VideoCropDialog : Window
{
    /// <summary>Clé moteur « tool:vcrop-X-Y-W-H ».</summary>
    public string Key { get; private set; } = "";
    /// <summary>
    /// ff is filled by Init before the player gets a source, so Failed can always rely on it.
    /// </summary>
    private readonly string file;
    private string ff = "";
    /// <summary>
    /// Video size in pixels; zero until Init succeeds, which is why UpdateInfo, Apply and ClipView
    /// bail out on iw &lt;= 0.
    /// </summary>
    private int iw, ih;
    /// <summary>
    /// ready is true only after Opened and is reset by Failed, so SetPlaying does nothing on a
    /// source Windows cannot play.
    /// </summary>
    private bool ready, playing, closed;

    public VideoCropDialog(string path)
    {
        file = path;
        InitializeComponent();
        Ui.Prepare(this);
        Title = Lx.T("crop_title");
        Height = Math.Min(680, SystemParameters.WorkArea.Height);
        NameText.Text = Path.GetFileName(path);
        FileLabel.Text = Lx.T("cmp_file");
        OriginalLabel.Text = Lx.T("cmp_orig");
        SelectionLabel.Text = EngineState.T("Sélection", "Selection");
        PreviewButton.Content = Lx.T("vcrop_preview");
        SaveButton.Content = Lx.T("crop_apply");
        Hint.Text = Lx.T("vcrop_hint");
        Cropper.AddRatioChips(Ratios);
        Cropper.SelectionChanged += (_, _) => UpdateInfo();
        Player.SizeChanged += (_, _) => ClipView();
        Still.SizeChanged += (_, _) => ClipView();
        Loaded += async (_, _) => await Init();
        Closed += (_, _) =>
        {
            closed = true;
            try { Player.Stop(); Player.Source = null; } catch { }
        };
    }

    async Task Init()
    {
        try
        {
            ff = await Task.Run(() => FfmpegManager.Ensure());
            var size = await Task.Run(() => VideoTools.Dimensions(ff, file));
            // The window may have closed during either await; returning here leaves the controls
            // untouched.
            if (closed) return;
            if (size is null) throw new InvalidOperationException(Lx.T("vcrop_nosize"));
            (iw, ih) = size.Value;
            Original.Text = $"{iw} × {ih} px · {Fmt.Size(new FileInfo(file).Length)}";
            Cropper.LoadOverlay(iw, ih);
            SaveButton.IsEnabled = true;
            PreviewButton.IsEnabled = true;
            // Setting the source last means Opened or Failed only fire once ff, iw and ih are
            // known.
            Player.Source = new Uri(Path.GetFullPath(file));
            Player.Play(); // première image affichée, puis on attend
            Player.Pause();
        }
        catch (Exception ex)
        {
            if (closed) return;
            Load.Visibility = Visibility.Collapsed;
            ErrorText.Text = ex.Message;
        }
    }

    void Opened(object sender, RoutedEventArgs e)
    {
        ready = true;
        Load.Visibility = Visibility.Collapsed;
        PlayButton.IsEnabled = true;
        Player.Pause();
    }

    // Windows ne lit pas ce format : une image fixe (à 10 % de la durée) sert de fond à la sélection.
    async void Failed(object sender, ExceptionRoutedEventArgs e)
    {
        ready = false;
        SetPlaying(false);
        PlayButton.IsEnabled = false;
        Player.Visibility = Visibility.Collapsed;
        string png = Path.Combine(Path.GetTempPath(), "cc_vcrop_" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            var still = await Task.Run(() =>
            {
                // A missing duration gives 0, so the frame comes from the start. A 120 s video
                // gives -ss 12.
                double t = (VideoTools.Duration(ff, file) ?? 0) * 0.1;
                VideoTools.RunFfmpeg(ff, ["-y", "-ss", t.ToString(CultureInfo.InvariantCulture), "-i", file, "-frames:v", "1", png]);
                var b = new BitmapImage();
                // OnLoad reads the whole PNG now, so the finally block can delete it. Freeze lets
                // the bitmap built on the worker thread be used by the UI thread.
                b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad; b.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                b.UriSource = new Uri(png); b.EndInit(); b.Freeze();
                return b;
            });
            if (closed) return;
            Still.Source = still;
            Still.Visibility = Visibility.Visible;
            StillText.Text = Lx.T("vcrop_still");
        }
        catch (Exception ex) { if (!closed) ErrorText.Text = ex.Message; }
        finally
        {
            try { File.Delete(png); } catch { }
            Load.Visibility = Visibility.Collapsed;
        }
    }

    void Ended(object sender, RoutedEventArgs e)
    {
        SetPlaying(false);
        Player.Position = TimeSpan.Zero;
    }

    void SetPlaying(bool state)
    {
        if (!ready) return;
        playing = state;
        PlayButton.Content = state ? "Ⅱ" : "▶";
        if (state) Player.Play(); else Player.Pause();
    }

    void Play(object sender, RoutedEventArgs e) => SetPlaying(!playing);

    void Preview(object sender, RoutedEventArgs e) => ClipView();

    // Aperçu : le lecteur (ou l’image fixe) est découpé à la sélection, sans la surcouche.
    void ClipView()
    {
        bool on = PreviewButton.IsChecked == true;
        Cropper.Visibility = on ? Visibility.Hidden : Visibility.Visible;
        var s = Cropper.Selection;
        foreach (FrameworkElement view in new FrameworkElement[] { Player, Still })
        {
            if (!on || iw <= 0 || view.ActualWidth <= 0) { view.Clip = null; continue; }
            // The same factor scales both axes. A view 800 wide over a 1920 px video gives k ≈
            // 0.4167, so a selection at X 960 is clipped from 400.
            double k = view.ActualWidth / iw;
            view.Clip = new RectangleGeometry(new Rect(s.X * k, s.Y * k, s.Width * k, s.Height * k));
        }
    }

    void UpdateInfo()
    {
        if (iw <= 0) return;
        var (x, y, width, height) = Cropper.Values();
        SelectionText.Text = $"{width} × {height} px · x {x}, y {y}";
    }

    void Apply(object sender, RoutedEventArgs e)
    {
        if (iw <= 0) return;
        var (x, y, width, height) = Cropper.Values();
        // VideoTools.Crop rounds width and height down to even values (w & ~1), so a size of 1
        // would become 0.
        if (width < 2 || height < 2) { ErrorText.Text = Lx.T("crop_err"); return; }
        Key = $"tool:vcrop-{x}-{y}-{width}-{height}";
        DialogResult = true;
    }
}
