namespace NordeTra;

// Une entrée de l’historique : un résultat (fichier produit), une information ou une erreur.
public sealed record LogEntry(string Kind, string Text, string? Path, long Before, long After, string? Engine, bool NeedsFfmpeg)
{
    public DateTime Time { get; } = DateTime.Now;

    public static LogEntry Result(string path, string title, long before, long after) => new("result", title, path, before, after, null, false);

    public static LogEntry Info(string text) => new("info", text, null, 0, 0, null, false);

    // Une erreur qui demande FFmpeg propose de le télécharger depuis l’historique.
    public static LogEntry Error(string text) => Error(text, null, text.Contains(Lx.T("ffmpeg_required")));

    public static LogEntry Error(string text, string? engine, bool needsFfmpeg) => new("error", text, null, 0, 0, engine, needsFfmpeg);
}
