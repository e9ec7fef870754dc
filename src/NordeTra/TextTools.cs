using SkiaSharp;

namespace NordeTra;

// Texte brut (UTF-8) → PDF A4 paginé (SkiaSharp) ou DOCX (OfficeXml). Un saut de page (\f) du texte est gardé.
internal static class TextTools
{
    const float PageW = 595f, PageH = 842f, Margin = 56f, FontSize = 11f, Leading = 15f;   // points, A4

    public static string ToDocx(string src, string dir, string name) => OfficeXml.WriteDocx(Lines(src), dir, name, true);

    public static string ToPdf(string src, string dir, string name)
    {
        string path = Converter.UniquePath(dir, name, "pdf");
        using var typeface = SKTypeface.FromFamilyName("Segoe UI");
        using var font = new SKFont(typeface, FontSize);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        try
        {
            using var fs = File.Create(path);
            using var doc = SKDocument.CreatePdf(fs);
            SKCanvas? page = null;
            bool any = false;
            float y = 0;
            foreach (var line in Lines(src))
            {
                if (line == "\f") { if (page != null) { doc.EndPage(); page = null; } continue; }
                foreach (var row in Wrap(line, font, PageW - 2 * Margin))
                {
                    if (page == null || y + Leading > PageH - Margin)
                    {
                        if (page != null) doc.EndPage();
                        page = doc.BeginPage(PageW, PageH);
                        any = true;
                        y = Margin;
                    }
                    if (row.Length > 0) page.DrawText(row, Margin, y + FontSize, SKTextAlign.Left, font, paint);
                    y += Leading;
                }
            }
            if (!any) { doc.BeginPage(PageW, PageH); doc.EndPage(); }   // texte vide : une page blanche
            else if (page != null) doc.EndPage();
            doc.Close();
        }
        catch { try { File.Delete(path); } catch { } throw; }
        return path;
    }

    // Lignes du fichier ; chaque \f devient sa propre ligne "\f" (saut de page), comme le comprend OfficeXml.
    static IEnumerable<string> Lines(string src)
    {
        string text = File.ReadAllText(src).Replace("\r\n", "\n").Replace('\r', '\n');
        if (text.EndsWith('\n')) text = text[..^1];
        foreach (var line in text.Split('\n'))
        {
            var parts = line.Split('\f');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) yield return "\f";
                if (parts[i].Length > 0 || parts.Length == 1) yield return parts[i];
            }
        }
    }

    // Coupe une ligne à la largeur de la page, au dernier espace qui tient (au caractère pour un mot trop long).
    static IEnumerable<string> Wrap(string line, SKFont font, float width)
    {
        line = line.Replace("\t", "    ").TrimEnd();
        if (line.Length == 0) { yield return ""; yield break; }
        while (line.Length > 0)
        {
            int n = font.BreakText(line, width);
            if (n >= line.Length) { yield return line; yield break; }
            n = Math.Max(n, 1);
            int cut = line.LastIndexOf(' ', n);
            if (cut > 0) n = cut;
            else if (n > 1 && char.IsHighSurrogate(line[n - 1])) n--;
            yield return line[..n].TrimEnd();
            line = line[n..].TrimStart();
        }
    }
}
