namespace NordeTra;

// Accueil montré une seule fois : un fichier témoin dans le dossier des paramètres (%AppData%\NordeTra).
internal static class Onboarding
{
    static string Marker => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NordeTra", "onboarding.done");

    public static bool Done => File.Exists(Marker);

    public static void MarkDone()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Marker)!);
            File.WriteAllText(Marker, DateTime.Now.ToString("O"));
        }
        catch { }
    }
}
