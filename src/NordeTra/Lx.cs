using System.Globalization;

namespace NordeTra;

// Traductions : clé → (français, anglais), dans Strings.Map puis Strings2.Map.
internal static class Lx
{
    public static string Lang { get; private set; } = "fr";

    // "auto" suit la langue d’affichage de Windows : français si elle l’est, sinon anglais.
    public static void Init(string language) =>
        Lang = language is "fr" or "en" ? language
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en";

    // Clé inconnue : la clé elle-même.
    public static string T(string key, params object[] args)
    {
        if (!Strings.Map.TryGetValue(key, out var v) && !Strings2.Map.TryGetValue(key, out v)) return key;
        string s = Lang == "en" ? v.En : v.Fr;
        return args.Length == 0 ? s : string.Format(s, args);
    }
}
