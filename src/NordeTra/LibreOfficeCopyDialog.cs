/*
 * Lets the user choose an existing soffice.exe. The constructor sets the localised labels and
 * shows the saved LibreOfficePath. Browse fills the text box from a file picker, and Save writes
 * the path to the settings and closes with DialogResult true only when that file exists.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace NordeTra;

/// <summary>
/// Utiliser une copie de LibreOffice déjà installée : on choisit son soffice.exe,
/// vérifié puis enregistré dans les réglages (LibreOfficePath).
/// </summary>
public partial class LibreOfficeCopyDialog : Window
{
    private readonly AppSettings settings;

    private static string T(string fr, string en) => EngineState.T(fr, en);

    public LibreOfficeCopyDialog(AppSettings s)
    {
        settings = s;
        InitializeComponent();
        Ui.Prepare(this);
        HeadingText.Text = T("Utiliser ma copie de LibreOffice", "Use my LibreOffice copy");
        HintText.Text = T("Choisis le fichier soffice.exe de LibreOffice, dans son dossier « program » (souvent C:\\Program Files\\LibreOffice\\program).",
                          "Pick LibreOffice’s soffice.exe, in its “program” folder (usually C:\\Program Files\\LibreOffice\\program).");
        BrowseButton.Content = T("Parcourir…", "Browse…");
        CancelButton.Content = Lx.T("btn_cancel");
        SaveButton.Content = T("Utiliser cette copie", "Use this copy");
        PathBox.Text = settings.LibreOfficePath;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The filter shows only files named exactly soffice.exe.
        var dlg = new OpenFileDialog { Title = HeadingText.Text, Filter = "soffice.exe|soffice.exe" };
        try
        {
            // Dossier du chemin saisi, sinon l'emplacement habituel.
            string? dir = Path.GetDirectoryName(PathBox.Text.Trim());
            // With an empty or missing folder, the default Program Files\LibreOffice\program
            // folder is used instead; InitialDirectory is set only if that folder exists.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LibreOffice", "program");
            if (Directory.Exists(dir)) dlg.InitialDirectory = dir;
        }
        catch { }
        if (dlg.ShowDialog(this) == true)
        {
            PathBox.Text = dlg.FileName;
            // A new pick clears any earlier error.
            ErrorText.Text = "";
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Surrounding quotes are stripped, so a path pasted in quotes still resolves.
        string path = PathBox.Text.Trim().Trim('"');
        // Only existence is checked; the file name itself is not compared.
        if (!File.Exists(path))
        {
            ErrorText.Text = T("LibreOffice est introuvable à cet emplacement. Choisis son fichier soffice.exe.",
                               "LibreOffice was not found there. Pick its soffice.exe file.");
            return;
        }
        settings.LibreOfficePath = path;
        settings.Save();
        // Setting DialogResult closes the modal window and tells the caller that the path was
        // saved.
        DialogResult = true;
    }
}
