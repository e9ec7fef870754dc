using System.IO.Compression;
using System.Security;
using System.Text;

namespace NordeTra;

// DOCX minimal (WordprocessingML) écrit avec System.IO.Compression : trois parties suffisent à Word et LibreOffice.
internal static class OfficeXml
{
    const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    // Un paragraphe "\f" est un saut de page ; celui qui précède le premier paragraphe ne crée pas de page blanche.
    // keepBlank : lignes d'un texte prises telles quelles (lignes vides et espaces gardés) ; sinon les paragraphes vides tombent.
    public static string WriteDocx(IEnumerable<string> paragraphs, string dir, string name, bool keepBlank)
    {
        var body = new StringBuilder();
        bool started = false, pendingBreak = false;
        foreach (var p in paragraphs)
        {
            if (p == "\f") { pendingBreak = started; continue; }
            string text = Clean(p);
            if (!keepBlank && text.Trim().Length == 0) continue;
            body.Append("<w:p>");
            if (pendingBreak) body.Append("<w:r><w:br w:type=\"page\"/></w:r>");
            pendingBreak = false;
            started = true;
            // Les tabulations deviennent des <w:tab/> ; xml:space garde les espaces de tête et de fin.
            var parts = text.Split('\t');
            if (text.Length > 0) body.Append("<w:r>");
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) body.Append("<w:tab/>");
                if (parts[i].Length > 0) body.Append("<w:t xml:space=\"preserve\">").Append(SecurityElement.Escape(parts[i])).Append("</w:t>");
            }
            if (text.Length > 0) body.Append("</w:r>");
            body.Append("</w:p>");
        }

        if (!started) body.Append("<w:p/>");                  // un document vide garde un paragraphe
        string path = Converter.UniquePath(dir, name, "docx");
        try
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            PdfTools.AddEntry(zip, "[Content_Types].xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>" +
                "</Types>");
            PdfTools.AddEntry(zip, "_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>" +
                "</Relationships>");
            // Page A4 (en vingtièmes de point), marges de 2 cm.
            PdfTools.AddEntry(zip, "word/document.xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                $"<w:document xmlns:w=\"{W}\"><w:body>{body}" +
                "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/>" +
                "<w:pgMar w:top=\"1134\" w:right=\"1134\" w:bottom=\"1134\" w:left=\"1134\" w:header=\"709\" w:footer=\"709\" w:gutter=\"0\"/>" +
                "</w:sectPr></w:body></w:document>");
        }
        catch { try { File.Delete(path); } catch { } throw; }
        return path;
    }

    // Les caractères de contrôle sont interdits en XML 1.0 (sauf la tabulation).
    static string Clean(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s) if (c == '\t' || c >= ' ' && c != '\uFFFE' && c != '\uFFFF') sb.Append(c);
        return sb.ToString();
    }
}
