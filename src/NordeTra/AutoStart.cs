using Microsoft.Win32;

namespace NordeTra;

// Démarrage avec Windows : entrée « Run » de l’utilisateur, qui lance l’exécutable courant en arrière-plan.
internal static class AutoStart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "NordeTra";

    /// <summary>
    /// The quotes keep a path containing spaces as one argument.
    /// </summary>
    static string Command => $"\"{Environment.ProcessPath}\" --background";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled. Any error reads as disabled.
            return key?.GetValue(Name) is string;
        }
        catch { return false; }
    }

    // Un échec (droits, stratégie) laisse l’état tel quel : l’appelant relit IsEnabled().
    public static void Set(bool enabled)
    {
        try
        {
            // Opens the key, or creates it if it is missing.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled) key.SetValue(Name, Command);
            else key.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch { }
    }

    // Réécrit l’entrée avec le chemin actuel (le programme a pu être déplacé ou mis à jour).
    public static void Refresh() => Set(true);
}
