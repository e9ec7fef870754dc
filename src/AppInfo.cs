using System.Reflection;

namespace NordeTra;

// Identité de l'application + URLs.
public static class AppInfo {
    public const string UpdateUrl = "https://download.convert-app.example/app/updates";
    public const string NewsUrl = "https://download.convert-app.example/app/nouveautes.json";
    public const string SiteUrl = "https://convert-app.example/";
    public const string LegalUrl = "https://convert-app.example/mentions-legales/all-pages"; // mentions légales
    public const string FfmpegSourceUrl = "https://ffmpeg.org/download.html"; // FFmpeg (LGPL v2.1+)
    public const string LgplUrl = "https://www.gnu.org/licenses/old-licenses/lgpl-2.1.html";
    public const string SupportUrl = "https://buymeacoffee.com/example-user"; // soutien
    public const string ChangelogUrl = "https://convert-app.example/updates"; // journal des mises à jour
    public const string FeatureRequestUrl = "https://tally.so/r/FEATURE_FORM_ID"; // proposer une fonctionnalité
    public const string BugReportUrl = "https://tally.so/r/BUG_FORM_ID"; // rapport de bug

    public static string VersionNumber {
        // Only Major.Minor.Build is shown; the revision is dropped. "1.0.0" is used when the
        // assembly has no version.
        get { var v = Assembly.GetExecutingAssembly().GetName().Version; return v == null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}"; }
    }
    public static string VersionLabel => "V." + VersionNumber;
}

/// <summary>
/// A single settable delegate, so assigning it replaces any previous observer. When it is null, no
/// notification is shown.
/// </summary>
public static class AppEvents {
    // Notif de fin de traitement : (titre, texte, dossier de sortie, erreur) —
    // observateur unique, Actions reste découplé.
    public static Action<string, string, string?, bool>? Notify { get; set; }
}
