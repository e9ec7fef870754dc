namespace NordeTra;

// Moteurs facultatifs (LibreOffice, FFmpeg) : activés ou retirés dans les paramètres, et textes communs des cartes Moteurs.
internal static class EngineState
{
    // Texte ponctuel, en français ou en anglais selon la langue de l’interface.
    public static string T(string fr, string en) => Lx.Lang == "en" ? en : fr;

    // Sans paramètres chargés, les deux moteurs comptent comme activés.
    public static bool OfficeEnabled => WheelConfig.Settings?.LibreOfficeEnabled ?? true;
    public static bool FfmpegEnabled => WheelConfig.Settings?.FfmpegEnabled ?? true;

    public static void SetOffice(bool enabled)
    {
        if (WheelConfig.Settings is not { } s) return;
        s.LibreOfficeEnabled = enabled;
        s.Save();
    }

    public static void SetFfmpeg(bool enabled)
    {
        if (WheelConfig.Settings is not { } s) return;
        s.FfmpegEnabled = enabled;
        s.Save();
    }

    // Bouton « retirer », bouton « réactiver » d’un moteur retiré mais encore installé, badge d’un moteur retiré.
    public static string Remove => T("Retirer", "Remove");
    public static string Restore => T("Réactiver", "Enable again");
    public static string Disabled => T("Désactivé", "Disabled");
}
