/*
 * A WPF card that shows whether the office suite used for Word and OpenDocument to PDF conversion
 * is found and enabled, and offers download, own-copy, install, recheck, cancel and remove
 * actions. The constructor only creates the shared text blocks and bar, while Build creates the
 * rest once, on first Loaded or on an outside call to StartDownloadAsync. Refresh then derives
 * every button's visibility from detection plus three flags: downloaded, installing, and a live
 * cancellation source. The usual path is StartDownloadAsync, then LaunchAsync, then
 * CheckInstalled, and the Available event fires once the engine becomes usable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NordeTra;

public sealed class LibreOfficeCard : UserControl
{
    private readonly TextBlock state, location, status;
    private readonly ProgressBar bar;
    private readonly WrapPanel actions;
    /// <summary>
    /// These stay null until Build runs, which is why Refresh returns early while initialized is
    /// false.
    /// </summary>
    private Border badge = null!;
    private Button download = null!, copy = null!, check = null!, launch = null!, cancel = null!, remove = null!;
    /// <summary>
    /// Non-null exactly while a download runs. Refresh reads it as the "active" state, and
    /// StartDownloadAsync uses it to refuse a second concurrent download.
    /// </summary>
    private CancellationTokenSource? cts;
    private string? installer;
    /// <summary>
    /// downloaded stays true after a successful download until Remove or LaunchAsync finds the
    /// installer gone. installing is set once the installer process starts and is what shows the
    /// recheck button.
    /// </summary>
    private bool initialized, downloaded, installing;

    /// <summary>
    /// Raised when the engine becomes usable: by an accepted copy dialog, by re-enabling a found
    /// copy, or by a successful recheck.
    /// </summary>
    public event Action? Available;
    /// <summary>
    /// Throws if settings are not loaded, and every Refresh and action reads it.
    /// </summary>
    private AppSettings Settings => WheelConfig.Settings ?? throw new InvalidOperationException("Settings unavailable.");

    /// <summary>
    /// Only signals the token. Resetting the state and the UI happens in the finally block of
    /// StartDownloadAsync.
    /// </summary>
    public void CancelDownload() => cts?.Cancel();

    private static string T(string fr, string en) => EngineState.T(fr, en);

    public LibreOfficeCard()
    {
        state = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        location = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        status = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
        bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        // Loaded can fire again when the control re-enters the visual tree. Build is guarded, but
        // Refresh runs each time so detection is repeated.
        Loaded += (_, _) => { if (!initialized) Build(); Refresh(); };
    }

    private Button AddButton(string text, string style, RoutedEventHandler click)
    {
        var b = new Button { Content = text, Style = (Style)FindResource(style), Margin = new Thickness(0, 0, 8, 8) };
        b.Click += click;
        actions.Children.Add(b);
        return b;
    }

    private void Build()
    {
        initialized = true;
        var root = new StackPanel();
        var header = new WrapPanel();
        var title = new TextBlock
            { Text = "LibreOffice (Word → PDF)", FontFamily = Fonts.InterMedium, FontSize = 16, Margin = new Thickness(0, 0, 12, 0) };
        // A resource reference rather than a fixed brush, so theme changes apply live.
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        header.Children.Add(title);
        badge = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 3, 12, 3), Child = state };
        header.Children.Add(badge);
        root.Children.Add(header);
        var description = new TextBlock
        {
            Text = T("Convertit les documents Word (.doc, .docx) et OpenDocument (.odt) en PDF, sur ton ordinateur. Utilise LibreOffice déjà installé ou télécharge son installateur officiel.",
                     "Converts Word (.doc, .docx) and OpenDocument (.odt) files to PDF locally. Uses an installed LibreOffice copy or downloads its official installer."),
            FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
        };
        description.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        root.Children.Add(description);
        location.SetResourceReference(ForegroundProperty, "MutedBrush");
        root.Children.Add(location);
        var links = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        AddLink(links, T("Licence MPL 2.0", "MPL 2.0 license"), "https://www.libreoffice.org/licenses/");
        AddLink(links, T("Site officiel", "Official website"), "https://www.libreoffice.org/download/download-libreoffice/?type=win-x86_64");
        root.Children.Add(links);
        status.SetResourceReference(ForegroundProperty, "MutedBrush");
        root.Children.Add(status);
        root.Children.Add(bar);
        root.Children.Add(actions);

        // The order of these calls is the order of the buttons in the wrapping panel.
        download = AddButton(T("Télécharger LibreOffice", "Download LibreOffice"), "PrimaryButton", async (_, e) => await StartDownloadAsync());
        copy = AddButton(T("Utiliser ma copie…", "Use my copy…"), "SecondaryButton", (_, e) => UseCopy());
        launch = AddButton(T("Lancer l’installation", "Run installer"), "PrimaryButton", async (_, e) => await LaunchAsync());
        check = AddButton(T("Revérifier", "Check again"), "SecondaryButton", (_, e) => CheckInstalled());
        cancel = AddButton(T("Annuler", "Cancel"), "SecondaryButton", (_, e) => cts?.Cancel());
        remove = AddButton(EngineState.Remove, "EngineRemoveButton", (_, e) => Remove());

        var outer = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(32, 24, 32, 24),
            Margin = new Thickness(0, 0, 0, 24), Child = root
        };
        outer.SetResourceReference(BackgroundProperty, "CardBrush");
        Content = outer;
        Refresh();
    }

    private void AddLink(Panel panel, string text, string url)
    {
        var link = new Button { Content = text, Style = (Style)FindResource("LinkButton"), Margin = new Thickness(0, 0, 16, 0) };
        // Any failure to open the page is swallowed, so the click then does nothing.
        link.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
        panel.Children.Add(link);
    }

    private void Status(string text)
    {
        status.Text = text;
        // Empty or whitespace text hides the block, so Status("") clears the message.
        status.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Trace: nothing found and no download shows download and own-copy. During a download only
    /// cancel shows. After it, install and own-copy show. After launching, install, own-copy and
    /// recheck show. Once found, only remove shows.
    /// </summary>
    public void Refresh()
    {
        if (!initialized) return;
        bool enabled = EngineState.OfficeEnabled;
        string? local = LibreOfficeManager.Find(Settings.LibreOfficePath);
        bool installed = local != null;
        bool active = cts != null;

        // A disabled engine shows the disabled label even if a copy is installed.
        state.Text = !enabled ? EngineState.Disabled
            : T(installed ? "Installé" : "Non installé", installed ? "Installed" : "Not installed");
        badge.SetResourceReference(Border.BackgroundProperty, installed ? "NavActiveBrush" : "NavHoverBrush");
        state.SetResourceReference(ForegroundProperty, installed ? "NavActiveTextBrush" : "MutedBrush");
        location.Text = local
            ?? (!enabled
                ? T("LibreOffice n’est plus utilisé par Clémentine. Son installation reste sur l’ordinateur.",
                    "LibreOffice is no longer used by Clémentine. Its installation remains on this computer.")
                : T("LibreOffice est une suite bureautique complète, nécessaire uniquement pour ces conversions.",
                    "LibreOffice is a full office suite, only required for these conversions."));
        // Une installation présente, mais masquée par le bouton, n'ouvre pas Word→PDF.
        string? available = LibreOfficeManager.FindAvailable(Settings.LibreOfficePath);
        // When disabled but a copy is still available, the download button becomes a restore
        // button. StartDownloadAsync then takes its re-enable branch instead of downloading.
        download.Content = !enabled && available != null ? EngineState.Restore
            : T("Télécharger LibreOffice", "Download LibreOffice");
        download.Visibility = installed || active || downloaded ? Visibility.Collapsed : Visibility.Visible;
        copy.Visibility = installed || active ? Visibility.Collapsed : Visibility.Visible;
        launch.Visibility = !installed && downloaded && installer != null && File.Exists(installer) ? Visibility.Visible : Visibility.Collapsed;
        check.Visibility = !installed && installing ? Visibility.Visible : Visibility.Collapsed;
        cancel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        remove.Visibility = installed && !active ? Visibility.Visible : Visibility.Collapsed;
        // Install, cancel and remove are left out of this chained assignment. Only these three are
        // disabled during a download.
        download.IsEnabled = copy.IsEnabled = check.IsEnabled = !active;
        // The bar is shown by StartDownloadAsync after its own Refresh call, which is why that
        // call comes before setting the bar visible.
        if (!active) bar.Visibility = Visibility.Collapsed;
        // Collapses the whole panel when no button is visible, so its margin leaves no empty gap.
        actions.Visibility = actions.Children.OfType<Button>().Any(b => b.Visibility == Visibility.Visible)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Remove()
    {
        string message = T("Sans LibreOffice, tu ne pourras plus convertir les documents Word (.doc, .docx) et OpenDocument (.odt) en PDF dans Clémentine. Tes documents ne seront pas supprimés.\n\nLibreOffice restera installé sur cet ordinateur pour tes autres usages. Tu pourras le réactiver dans Clémentine.",
            "Without LibreOffice, you will no longer be able to convert Word (.doc, .docx) and OpenDocument (.odt) documents to PDF in Clémentine. Your documents will not be deleted.\n\nLibreOffice stays installed for your other uses. You can enable it in Clémentine again.");
        // Nothing changes if the user declines.
        if (!MessageDialog.Ask(Window.GetWindow(this), "LibreOffice", message, EngineState.Remove, null)) return;
        // Clearing the path and disabling the engine leaves the installed suite untouched.
        Settings.LibreOfficePath = "";
        EngineState.SetOffice(false);
        downloaded = false;
        installing = false;
        Status("");
        Refresh();
    }

    private void UseCopy()
    {
        var dialog = new LibreOfficeCopyDialog(Settings) { Owner = Window.GetWindow(this) };
        // Only a true dialog result enables the engine and raises Available.
        if (dialog.ShowDialog() == true)
        {
            EngineState.SetOffice(true);
            Refresh();
            Available?.Invoke();
        }
    }

    public async Task StartDownloadAsync()
    {
        // This method is public and may run before the control is loaded. Build ensures the
        // buttons exist before Refresh and the progress code use them.
        if (!initialized) Build();
        // Guard against a second download while one is running.
        if (cts != null) return;
        if (!EngineState.OfficeEnabled && LibreOfficeManager.FindAvailable(Settings.LibreOfficePath) != null)
        {
            EngineState.SetOffice(true);
            Refresh();
            Available?.Invoke();
            return;
        }
        // Already detected: no download, just update the card.
        if (LibreOfficeManager.Find(Settings.LibreOfficePath) != null) { Refresh(); return; }
        if (!MessageDialog.Ask(Window.GetWindow(this), "LibreOffice",
            T("Clémentine va télécharger l’installateur officiel de LibreOffice. Tu devras lancer et terminer l’installation.",
              "Clémentine will download the official LibreOffice installer. You must run and complete setup."),
            T("Télécharger", "Download"), null)) return;

        cts = new CancellationTokenSource();
        // Keeps this download's source so the progress handler and the finally block refer to it
        // even after the field is cleared.
        var active = cts;
        downloaded = false;
        Refresh();
        bar.Visibility = Visibility.Visible;
        bar.IsIndeterminate = true;
        bar.Value = 0;
        Status(T("Recherche de l’installateur officiel…", "Looking for the official installer…"));
        try
        {
            installer = await EngineDownload.LibreOfficeAsync(new Progress<(long received, long? total)>(v =>
            {
                // Ignores progress reports once this download is no longer the current one.
                // Progress<T> posts to the UI context it was created on.
                if (!ReferenceEquals(cts, active)) return;
                // An unknown or zero total gives an indeterminate bar and avoids dividing by zero.
                // For example, 50 MB received of 200 MB sets 25 and shows the two sizes with "(25
                // %)".
                bar.IsIndeterminate = v.total is null or <= 0;
                if (!bar.IsIndeterminate) bar.Value = v.received * 100.0 / v.total!.Value;
                Status(v.total is > 0 ? $"{Fmt.Size(v.received)} / {Fmt.Size(v.total.Value)} ({bar.Value:0} %)" : Fmt.Size(v.received));
            }), active.Token);
            // Reached only if the download call returned without throwing, and the installer path
            // is kept for LaunchAsync.
            downloaded = true;
            Status(T("Téléchargement terminé et signature vérifiée. Clique sur « Lancer l’installation ».",
                "Download complete and signature verified. Click ‘Run installer’."));
        }
        catch (OperationCanceledException)
        {
            Status(T("Téléchargement annulé. Tu peux réessayer.", "Download cancelled. You can retry."));
        }
        catch (Exception ex) { Status(ex.Message); }
        finally
        {
            // Clear the field before Refresh so the card no longer counts as downloading.
            cts = null;
            active.Dispose();
            bar.Visibility = Visibility.Collapsed;
            Refresh();
        }
    }

    private async Task LaunchAsync()
    {
        // The installer may have been deleted since the download. Resetting downloaded makes the
        // download button reappear.
        if (installer == null || !File.Exists(installer))
        {
            downloaded = false;
            Status(T("Installateur introuvable. Relance le téléchargement.", "Installer missing. Download again."));
            Refresh();
            return;
        }
        // Blocks a second launch while verification runs, and finally re-enables it.
        launch.IsEnabled = false;
        try
        {
            // The installer is verified again before it starts. A failure here or in Process.Start
            // only shows a message and leaves installing false.
            await EngineDownload.VerifyAsync(installer, CancellationToken.None);
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            installing = true;
            Status(T("Termine l’installation de LibreOffice, puis clique sur « Revérifier ».",
                "Complete LibreOffice setup, then click ‘Check again’."));
            Refresh();
        }
        catch (Exception ex) { Status(ex.Message); }
        finally { launch.IsEnabled = true; }
    }

    private void CheckInstalled()
    {
        // FindAvailable is used so that a copy found while the engine was disabled also counts and
        // gets re-enabled.
        string? local = LibreOfficeManager.FindAvailable(Settings.LibreOfficePath);
        if (local != null)
        {
            EngineState.SetOffice(true);
            Status("");
            Refresh();
            Available?.Invoke();
            return;
        }
        Refresh();
        Status(T("LibreOffice n’est pas encore détecté. Termine l’installation, puis réessaie.",
            "LibreOffice is not detected yet. Finish setup, then retry."));
    }
}
