using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace NordeTra;

/// <summary>
/// Fenêtre de métadonnées. Les modifications ne visent que le titre, l'auteur,
/// la description et le copyright : on écrit une copie, jamais le fichier
/// d'origine.
/// </summary>
public partial class MetadataDialog
{
    /// <summary>
    /// Only paths that existed when the dialog opened; FileBox items are added in the same order,
    /// so a FileBox index maps straight into this list.
    /// </summary>
    private readonly List<string> files;
    private readonly AppSettings settings;
    private MetaInfo? info;
    private bool busy;
    /// <summary>
    /// Each FileChanged call increments this counter and keeps its own copy of it; the UI is
    /// touched only while the two still match.
    /// </summary>
    private int version;

    private static string T(string fr, string en) => Lx.Lang == "en" ? en : fr;

    public MetadataDialog(IReadOnlyList<string> input, AppSettings s)
    {
        files = input.Where(File.Exists).ToList();
        settings = s;
        InitializeComponent();
        Ui.Prepare(this);
        Height = Math.Min(740, SystemParameters.WorkArea.Height);

        HeadingText.Text = T("Métadonnées", "Metadata");
        TitleLabel.Text = T("Titre", "Title");
        AuthorLabel.Text = T("Auteur", "Author");
        DescLabel.Text = T("Description", "Description");
        CopyLabel.Text = "Copyright";
        EmptyText.Text = T("Aucune métadonnée trouvée.", "No metadata found.");
        SaveButton.Content = T("Enregistrer une copie modifiée", "Save an edited copy");
        StripButton.Content = T("Supprimer toutes les métadonnées", "Remove all metadata");
        StripAllButton.Content = T($"Supprimer pour les {files.Count} fichiers",
            $"Remove for all {files.Count} files");
        CloseButton.Content = T("Fermer", "Close");

        foreach (var f in files) FileBox.Items.Add(Path.GetFileName(f));
        StripAllButton.Visibility = files.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) =>
        {
            if (FileBox.Items.Count > 0) FileBox.SelectedIndex = 0;
        };
    }

    private void SetStatus(string text, bool error)
    {
        StatusText.Text = text;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty,
            error ? "ErrorBrush" : "MutedBrush");
    }

    private void SetBusy(bool state)
    {
        busy = state;
        Bar.Visibility = state ? Visibility.Visible : Visibility.Collapsed;
        // Save and Strip need a completed read of a file whose kind is not None, while StripAll
        // only needs the dialog to be idle.
        bool editable = !state && info is not null && info.Kind != MetaKind.None;
        SaveButton.IsEnabled = editable;
        StripButton.IsEnabled = editable;
        StripAllButton.IsEnabled = !state;
        FileBox.IsEnabled = !state;
    }

    private async void FileChanged(object sender, SelectionChangedEventArgs e)
    {
        int index = FileBox.SelectedIndex;
        if (index < 0 || index >= files.Count) return;
        int token = ++version;
        var path = files[index];

        // Clearing info first means a failed read leaves Save and Strip disabled when the finally
        // block calls SetBusy(false).
        info = null;
        SetBusy(true);
        SetStatus(T("Lecture des métadonnées…", "Reading metadata…"), false);
        try
        {
            var result = await Task.Run(() => MetadataTools.Read(path));
            if (token != version) return;             // une lecture plus récente a pris le pas

            info = result;
            EntriesList.ItemsSource = result.Entries;
            EmptyText.Visibility = result.Entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var editable = MetadataTools.EditableFor(result.Kind);
            TitleBox.Text = result.Fields.Title;
            TitleBox.IsEnabled = editable.Title;
            AuthorBox.Text = result.Fields.Author;
            AuthorBox.IsEnabled = editable.Author;
            DescBox.Text = result.Fields.Description;
            DescBox.IsEnabled = editable.Description;
            CopyBox.Text = result.Fields.Copyright;
            CopyBox.IsEnabled = editable.Copyright;

            // A note counts as an error only for a kind other than None; for None it is plain
            // status text, and a missing note clears the status.
            SetStatus(result.Note ?? "", result.Note is not null && result.Kind != MetaKind.None);
        }
        catch (Exception ex)
        {
            if (token != version) return;
            info = null;
            EntriesList.ItemsSource = null;
            SetStatus(ex.Message, true);
        }
        finally
        {
            // A stale read must not leave busy mode, or it would re-enable the controls while a
            // newer read is still running.
            if (token == version) SetBusy(false);
        }
    }

    private MetaFields ReadFields() => new()
    {
        Title = TitleBox.Text,
        Author = AuthorBox.Text,
        Description = DescBox.Text,
        Copyright = CopyBox.Text
    };

    private async void SaveClick(object sender, RoutedEventArgs e)
    {
        int index = FileBox.SelectedIndex;
        if (index < 0) return;
        await RunAsync(new List<string> { files[index] }, ReadFields());
    }

    private async void StripClick(object sender, RoutedEventArgs e)
    {
        int index = FileBox.SelectedIndex;
        if (index < 0) return;
        // Strip sends null in place of the edited fields; otherwise it follows the same path as
        // Save.
        await RunAsync(new List<string> { files[index] }, null);
    }

    private async void StripAllClick(object sender, RoutedEventArgs e)
    {
        await RunAsync(files.ToList(), null);
    }

    private async Task RunAsync(List<string> targets, MetaFields? fields)
    {
        if (busy) return;
        SetBusy(true);
        SetStatus(T("Traitement en cours…", "Working…"), false);

        var s = settings;
        string? lastDest = null;
        string? error = null;
        int ok = 0;
        // A failing file is recorded and the loop moves on to the next target.
        await Task.Run(() =>
        {
            foreach (var f in targets)
            {
                try
                {
                    lastDest = MetadataTools.Apply(f, fields, s);
                    ok++;
                }
                catch (Exception ex)
                {
                    // Only the last failure message is kept; for example, three targets where the
                    // second and third fail give ok = 1 and the third file's error.
                    error = Path.GetFileName(f) + " : " + ex.Message;
                }
            }
        });

        SetBusy(false);
        var folder = lastDest is null ? null : Path.GetDirectoryName(lastDest);
        if (ok > 0)
        {
            string msg = ok == 1
                ? T("Copie enregistrée : ", "Copy saved: ") + Path.GetFileName(lastDest!)
                : T($"{ok} copies enregistrées.", $"{ok} copies saved.");
            if (error is not null) msg += "\n" + error;
            AppEvents.Notify?.Invoke("Clémentine", msg, folder, error is not null);
            // The dialog closes only on full success; after a partial failure it stays open with
            // the message shown as an error.
            if (error is null) Close();
            else SetStatus(msg, true);
        }
        else
        {
            // With no success, this shows the last error, or a generic failure text when targets
            // was empty.
            SetStatus(error ?? T("Échec.", "Failed."), true);
        }
    }
}
