namespace NordeTra;

// État & paramètres utilisateur en JSON (%AppData%\NordeTra\settings.json).
public sealed class AppSettings {
    public bool WheelOnDrag { get; set; } = true;          // roulette visible seulement pendant un drag
    public bool AltOpensOptions { get; set; } = true;      // Alt pendant le drag
    public bool UseOriginalFolder { get; set; } = false;   // false = dossier de sortie fixe par défaut
    public string ThemeMode { get; set; } = "system";      // clair / sombre / thème Windows
    public string Language { get; set; } = "auto";        // auto / fr / en
    public string LastSeenVersion { get; set; } = "";      // dernière version vue → "Nouveautés" une fois par version
    public bool SidebarCollapsed { get; set; } = false;    // barre latérale repliée (état conservé)
    public string OutputFolder { get; set; } = DefaultOutputFolder;
    public string LibreOfficePath { get; set; } = "";      // chemin de LibreOffice
    public bool LibreOfficeEnabled { get; set; } = true;    // prise en charge des documents bureautiques via LibreOffice, facultatif
    public bool FfmpegEnabled { get; set; } = true;         // vidéo + audio via FFmpeg, facultatif
    // Actions de la roue cochées dans Paramètres > Actions.
    public Dictionary<string, List<string>> Wheel { get; set; } = new(); // clé de point → [clé enfant cochée …]
    // Clés connues au dernier enregistrement des réglages : permet d'inclure automatiquement les NOUVEAUTÉS (items jamais vus = cochées) sans écraser les choix existants.
    public Dictionary<string, List<string>> WheelKnown { get; set; } = new();
    public int CustomResizeWidth { get; set; } = 1000;
    /// <summary>
    /// With 0, the resize is driven by the width alone.
    /// </summary>
    public int CustomResizeHeight { get; set; } = 0; // 0 = recopie de la largeur, défaut 0
    /// <summary>
    /// The default output goes under the user's Pictures folder.
    /// </summary>
    public static string DefaultOutputFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "NordeTra");
    static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NordeTra", "settings.json");

    public static AppSettings Load() {
        try {
            if (File.Exists(SettingsFile)) {
                // Properties missing from the JSON keep their initializer defaults.
                AppSettings? s = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile));
                if (s != null) {
                    if (string.IsNullOrWhiteSpace(s.OutputFolder)) s.OutputFolder = DefaultOutputFolder;
                    // Auto-correction des valeurs aberrantes écrites à la main dans le JSON (< 0 ou > 20000 → valeur par défaut).
                    if (s.CustomResizeWidth is < 0 or > 20000) s.CustomResizeWidth = 1000;
                    if (s.CustomResizeHeight is < 0 or > 20000) s.CustomResizeHeight = 0;
                    // An empty language is reset so language resolution always has a value.
                    if (string.IsNullOrWhiteSpace(s.Language)) s.Language = "auto";
                    return s;
                }
            }
        } catch { }
        // A missing, unreadable or invalid file silently yields defaults; the next Save then
        // overwrites the file.
        return new AppSettings();
    }
    public void Save() {
        try {
            // The folder may not exist on first run. Write errors are swallowed, so settings can
            // be lost without notice.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        } catch { }
    }
}
