using System.Globalization;

namespace NordeTra;

// Tailles et écarts lisibles, avec la virgule ou le point de la langue.
internal static class Fmt
{
    static CultureInfo Culture => CultureInfo.GetCultureInfo(Lx.Lang == "en" ? "en-US" : "fr-FR");

    public static string Size(long bytes)
    {
        double kb = bytes / 1024.0, mb = kb / 1024, gb = mb / 1024;
        (double v, string unit) = gb >= 1 ? (gb, "unit_gb") : mb >= 1 ? (mb, "unit_mb") : (kb, "unit_kb");
        return v.ToString(v < 10 ? "0.#" : "0", Culture) + " " + Lx.T(unit);
    }

    // Variation signée en pourcentage : « −42 % ».
    public static string Delta(long before, long after)
    {
        if (before <= 0) return "";
        long pct = (long)Math.Round((after - before) * 100.0 / before);
        string sign = pct < 0 ? "−" : pct > 0 ? "+" : "";
        return sign + Math.Abs(pct) + (Lx.Lang == "en" ? "%" : " %");
    }
}
