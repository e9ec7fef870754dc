/*
 * Runs a five-page onboarding tutorial in a borderless window. Each page swaps the background
 * image in Bg, rebuilds the Extras canvas with page-specific controls (keycap rows, a folder
 * picker, a startup switch) and then fades Layer in. ShowPage is the single navigation point: the
 * Next button, the Back link and the arrow keys all go through it, and the current index lives in
 * the page field. Settings edited on pages 3 and 4 are saved as soon as they change. Any close,
 * whether by Escape, the finish button or otherwise, raises Closed, which calls
 * Onboarding.MarkDone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace NordeTra;

// Tutoriel d'accueil : visuels Figma (fonds onb0–onb4), texte par-dessus. Fermer la
// fenêtre marque l'accueil vu. Les séquences de touches se reconstruisent avec des
// Border arrondis dégradés.
public partial class OnboardingWindow : Window
{
    private static readonly System.Windows.Media.Brush Ink = Solid(0x53, 0x53, 0x4E);
    private static readonly System.Windows.Media.Brush Orange = Solid(0xD0, 0x6E, 0x13);
    private static readonly System.Windows.Media.Brush Dark = Solid(0x23, 0x23, 0x23);

    /// <summary>
    /// Freezing makes each brush immutable, so the static instances can be shared by every window
    /// without being modified.
    /// </summary>
    private static System.Windows.Media.Brush Solid(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Index of the final page; pages run from 0 to 4, and Next_Click closes the window instead of
    /// advancing once this index is reached.
    /// </summary>
    private const int Last = 4;
    private readonly AppSettings settings;
    /// <summary>
    /// Always within 0..Last, because ShowPage clamps before assigning.
    /// </summary>
    private int page;

    public OnboardingWindow(AppSettings s)
    {
        settings = s;
        InitializeComponent();
        Ui.Prepare(this);
        Background = System.Windows.Media.Brushes.Transparent;
        Foreground = Ink;
        BackLink.Text = "←  " + Lx.T("onb_back");
        // Acquis à la fermeture seulement : pas à l'ouverture.
        Closed += (_, _) => Onboarding.MarkDone();
        // The splash page appears immediately, without the 180 ms fade that later page changes
        // use.
        ShowPage(0, animate: false);
    }

    // ImageSource figé.
    private static System.Windows.Media.Imaging.BitmapImage Open(Uri uri)
    {
        var img = new System.Windows.Media.Imaging.BitmapImage();
        img.BeginInit();
        img.UriSource = uri;
        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; // libère le fichier
        img.EndInit();
        // Freezing after EndInit makes the bitmap read-only and usable from any thread.
        img.Freeze();
        return img;
    }

    // Ressource pack, repli sur un fichier physique si elle est absente.
    private static System.Windows.Media.Imaging.BitmapImage? LoadBackground(int i)
    {
        // Page 0 is a JPEG and the others are PNG; for example, i = 3 gives "onb3.png".
        var file = $"onb{i}.{(i == 0 ? "jpg" : "png")}";
        try
        {
            // With OnLoad caching, a missing pack resource throws during EndInit, and that
            // exception is swallowed so the disk lookup below is tried.
            return Open(new Uri("pack://application:,,,/Assets/Onboarding/" + file, UriKind.Absolute));
        }
        catch
        {
        }
        try
        {
            var disk = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Onboarding", file);
            if (System.IO.File.Exists(disk))
                return Open(new Uri(disk));
        }
        catch
        {
        }
        // When both lookups fail, the miss is logged and null is returned, so Bg shows no image
        // but the page's text and controls still render.
        CrashLog.Write(new System.IO.FileNotFoundException("Image d'onboarding introuvable : " + file));
        return null;
    }

    /// <summary>
    /// Width and height default to NaN, which WPF treats as Auto, so callers that omit them let the
    /// element size itself to its content.
    /// </summary>
    private static void Place(FrameworkElement e, double x, double y, double w = double.NaN, double h = double.NaN)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        e.Width = w;
        e.Height = h;
    }

    private static TextBlock Label(string text, double size, System.Windows.Media.Brush brush, bool serif = false)
        => new()
        {
            Text = text,
            FontSize = size,
            Foreground = brush,
            FontFamily = serif ? Fonts.Serif : Fonts.Inter
        };

    // Touche clavier : carré arrondi dégradé + ombre douce.
    private static Border KeyCap(string label)
    {
        // 62×62 cap whose gradient runs at 90°, top to bottom, from the lighter to the darker
        // tone; shadow Direction 270 casts the shadow downward.
        var cap = new Border
        {
            Width = 62,
            Height = 62,
            CornerRadius = new CornerRadius(10),
            Background = new LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(237, 233, 227),
                System.Windows.Media.Color.FromRgb(208, 202, 195), 90),
            Effect = new DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 8, Direction = 270, Opacity = 0.22,
                Color = System.Windows.Media.Color.FromRgb(110, 90, 70)
            }
        };
        cap.Child = new TextBlock
        {
            Text = label,
            FontFamily = Fonts.InterMedium,
            FontSize = 11,
            Foreground = Ink,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return cap;
    }

    // Étape « 1. », puis étape « 2. » suivie des touches à enfoncer.
    private void AddSteps(params string[] keys)
    {
        var step1 = Label("1.  " + Lx.T("onb_s1"), 15, Ink);
        Canvas.SetLeft(step1, 473);
        Canvas.SetTop(step1, 181);
        Extras.Children.Add(step1);

        // « 2. » en ligne, puis les touches en suivant
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var step2 = Label("2.  " + Lx.T("onb_s2"), 15, Ink);
        step2.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(step2);
        // For keys ("SHIFT", "ALT") the row becomes: step 2 label, SHIFT cap with a 16 px left
        // margin, "+" with 8 px, then ALT cap with 8 px. A separator is added only before the
        // second and later keys.
        for (var i = 0; i < keys.Length; i++)
        {
            if (i > 0)
            {
                var plus = Label("+", 15, Ink);
                plus.VerticalAlignment = VerticalAlignment.Center;
                plus.Margin = new Thickness(8, 0, 0, 0);
                row.Children.Add(plus);
            }
            var cap = KeyCap(keys[i]);
            cap.Margin = new Thickness(i == 0 ? 16 : 8, 0, 0, 0);
            row.Children.Add(cap);
        }
        Canvas.SetLeft(row, 473);
        Canvas.SetTop(row, 217);
        Extras.Children.Add(row);
    }

    // Chemin affiché : « Images > Sous dossier » quand le dossier est un sous-dossier
    // direct des Images ; sinon le chemin complet. Sans slash de fin. Original = texte pur.
    private string FolderLine()
    {
        // Example: an OutputFolder of "<Pictures>\Exports\" is trimmed to "<Pictures>\Exports",
        // its parent equals the Pictures folder, and the result is the onb_pictures text followed
        // by " > Exports". Deeper folders return the full path. A null or empty setting, or any
        // exception, yields "".
        try
        {
            if (settings.UseOriginalFolder)
                return Lx.T("onb_beside");
            // The trailing separator must go first: GetDirectoryName on "…\Exports\" would return
            // "…\Exports" itself rather than its parent.
            var path = settings.OutputFolder?.TrimEnd('\\', '/') ?? "";
            if (path.Length == 0)
                return "";
            var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            var parent = System.IO.Path.GetDirectoryName(path);
            // The comparison ignores case, so paths that differ only in letter case still count as
            // direct children of Pictures.
            if (string.Equals(parent, pictures, StringComparison.OrdinalIgnoreCase))
            {
                var name = System.IO.Path.GetFileName(path);
                return Lx.T("onb_pictures") + " > " + name;
            }
            return path;
        }
        catch
        {
            return "";
        }
    }

    private void AddFolderControls()
    {
        // This label is captured by both click handlers below, which refresh it after each
        // settings change.
        var path = Label(FolderLine(), 14, Dark);
        path.FontFamily = Fonts.InterMedium;
        path.Width = 335;
        path.TextWrapping = TextWrapping.Wrap;
        Canvas.SetLeft(path, 468);
        Canvas.SetTop(path, 170);

        var change = new Button { Content = Lx.T("btn_change"), Style = (Style)FindResource("SecondaryButton"), Height = 30, Padding = new Thickness(16, 0, 16, 0) };
        Canvas.SetLeft(change, 468);
        Canvas.SetTop(change, 232);
        change.Click += (_, _) =>
        {
            var dlg = new OpenFolderDialog
            {
                Title = Lx.T("folder_dest")
            };
            try
            {
                // Directory.Exists returns false for null or missing paths, so the dialog then
                // opens at its default location; the catch also covers a rejected
                // InitialDirectory.
                if (System.IO.Directory.Exists(settings.OutputFolder))
                    dlg.InitialDirectory = settings.OutputFolder;
            }
            catch
            {
            }
            // Only a confirmed choice (true) changes the setting; cancelling leaves the folder and
            // the label untouched.
            if (dlg.ShowDialog(this) == true)
            {
                settings.OutputFolder = dlg.FolderName;
                // Saved at once, so the choice persists even if the tutorial is closed before the
                // end.
                settings.Save();
                path.Text = FolderLine();
            }
        };

        var toggle = new System.Windows.Controls.Primitives.ToggleButton
        {
            Style = (Style)FindResource("SwitchToggle"),
            IsChecked = settings.UseOriginalFolder,
            VerticalAlignment = VerticalAlignment.Center
        };
        toggle.Click += (_, _) =>
        {
            // At Click time IsChecked already holds the new state; comparing with true maps a null
            // state to false.
            settings.UseOriginalFolder = toggle.IsChecked == true;
            settings.Save();
            path.Text = FolderLine();
        };
        var tlabel = Label(Lx.T("opt_original"), 14, Ink);
        tlabel.Margin = new Thickness(12, 0, 0, 0);
        tlabel.VerticalAlignment = VerticalAlignment.Center;
        tlabel.Width = 250;
        tlabel.TextWrapping = TextWrapping.Wrap;
        var trow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        trow.Children.Add(toggle);
        trow.Children.Add(tlabel);
        Canvas.SetLeft(trow, 468);
        Canvas.SetTop(trow, 290);

        Extras.Children.Add(path);
        Extras.Children.Add(change);
        Extras.Children.Add(trow);
    }

    private void ShowPage(int p, bool animate = true)
    {
        // Out-of-range requests land on the nearest valid page; for example, ShowPage(5) shows
        // page 4 and ShowPage(-1) shows page 0.
        page = Math.Clamp(p, 0, Last);
        // Le visuel du fond suit la page.
        Bg.Source = LoadBackground(page);
        // Everything in Extras is rebuilt on each visit, so controls do not pile up and the folder
        // and startup controls reread the current settings.
        Extras.Children.Clear();

        var splash = page == 0;

        // Page d'accueil : ni lien retour, ni titre, ni corps.
        BackLink.Visibility = splash ? Visibility.Collapsed : Visibility.Visible;
        // Both are only hidden on the splash page; the switch below gives them their text on every
        // other page.
        TitleText.Visibility = BodyText.Visibility = splash ? Visibility.Collapsed : Visibility.Visible;
        if (splash)
        {
            // Accueil : message centré sur toute la largeur
            var l1 = Label(Lx.T("onb_welcome"), 41, Dark, serif: true);
            // Both lines span the full 826 px width from x = 0, and centred text alignment puts
            // the message in the middle.
            var l2 = Label("Clémentine", 89, Orange, serif: true);
            foreach (var l in new[] { l1, l2 })
            {
                l.Width = 826;
                l.TextAlignment = System.Windows.TextAlignment.Center;
            }
            Canvas.SetLeft(l1, 0);
            Canvas.SetTop(l1, 62);
            Canvas.SetLeft(l2, 0);
            Canvas.SetTop(l2, 94);
            Extras.Children.Add(l1);
            Extras.Children.Add(l2);
            // Bouton Continuer centré sous le message.
            Place(NextButton, 338, 214, 150, 34);
            NextButton.Content = Lx.T("onb_continue");
        }
        else
        {
            // Content pages move Next to the bottom right, and the label turns into the finish
            // text on the last page.
            Place(NextButton, 679, 386, 115, 38);
            NextButton.Content = Lx.T(page == Last ? "onb_finish" : "onb_continue");
            switch (page)
            {
                case 1:
                    TitleText.Text = Lx.T("onb_t1");
                    BodyText.Text = Lx.T("onb_p1");
                    AddSteps("SHIFT");
                    break;
                case 2:
                    TitleText.Text = Lx.T("onb_t2");
                    BodyText.Text = Lx.T("onb_p2");
                    // La combinaison dépend du réglage alternatif
                    AddSteps(settings.AltOpensOptions ? ["ALT"] : ["SHIFT", "ALT"]);
                    break;
                case 3:
                    TitleText.Text = Lx.T("onb_t3");
                    BodyText.Text = Lx.T("onb_p3a");
                    AddFolderControls();
                    break;
                // Since page is clamped and 0 is handled above, only page 4 reaches this branch.
                default: // Page 4
                    TitleText.Text = Lx.T("onb_t4");
                    BodyText.Text = Lx.T("onb_p4");
                    AddStartupToggle();
                    break;
            }
        }

        if (animate)
        {
            // Each change restarts the fade from 0 to 1 over 180 ms.
            Layer.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }
    }

    // Interrupteur « Démarrer avec Windows » (page 4)
    private void AddStartupToggle()
    {
        var toggle = new System.Windows.Controls.Primitives.ToggleButton
        {
            Style = (Style)FindResource("SwitchToggle"),
            IsChecked = AutoStart.IsEnabled(),
            VerticalAlignment = VerticalAlignment.Center
        };
        toggle.Click += (_, _) =>
        {
            AutoStart.Set(toggle.IsChecked == true);
            // The switch is re-read from AutoStart after Set, so it shows the actual state when
            // Set did not take effect.
            toggle.IsChecked = AutoStart.IsEnabled();
        };
        var tlabel = Label(Lx.T("onb_startup"), 14, Ink);
        tlabel.Margin = new Thickness(12, 0, 0, 0);
        tlabel.VerticalAlignment = VerticalAlignment.Center;
        tlabel.Width = 250;
        tlabel.TextWrapping = TextWrapping.Wrap;
        var trow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        trow.Children.Add(toggle);
        trow.Children.Add(tlabel);
        Canvas.SetLeft(trow, 468);
        Canvas.SetTop(trow, 170);
        Extras.Children.Add(trow);
    }

    private void Back_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops it from routing on to ancestor mouse handlers.
        e.Handled = true;
        if (page > 0)
            ShowPage(page - 1);
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Closing here raises Closed, which records the onboarding as done.
        if (page >= Last)
            Close();
        else
            ShowPage(page + 1);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
            case Key.Left:
                // On the splash page Left is left unhandled and passes on to other handlers.
                if (page > 0)
                {
                    ShowPage(page - 1);
                    e.Handled = true;
                }
                break;
            case Key.Right:
                // Right reuses Next_Click, so on the last page it closes the window instead of
                // advancing.
                Next_Click(sender, e);
                e.Handled = true;
                break;
        }
    }

    // Déplacement à la souris, même sans bord
    private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
        {
            try
            {
                // DragMove throws when the left button is no longer down; that exception is
                // ignored so a quick click does nothing.
                DragMove();
            }
            catch
            {
            }
        }
    }
}
