namespace NordeTra;

// Jeton d’annulation de l’opération en cours, posé par ProgressWindow.RunAsync dans le thread de travail
// (AsyncLocal : chaque exécution garde le sien, et les tâches qu’elle lance en héritent).
internal static class CancelContext
{
    static readonly AsyncLocal<CancellationToken> token = new();

    public static CancellationToken Token { get => token.Value; set => token.Value = value; }
}
