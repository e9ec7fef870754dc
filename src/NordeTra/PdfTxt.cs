/*
 * Extracts a PDF's text in content order into a UTF-8 text file. Trimmed, non-blank lines are
 * written per page, an empty line separates pages, and a document with no text at all throws
 * instead of producing an empty file.
 */
using System;
using System.IO;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace NordeTra
{
    static class PdfTxt
    {
        public static string ToTxt(string src, string dir, string name)
        {
            var sb = new StringBuilder();
            int total = 0;
            using (var doc = PdfDocument.Open(src))
            {
                foreach (var page in doc.GetPages())
                {
                    string text = ContentOrderTextExtractor.GetText(page);
                    foreach (var line in text.Split('\n'))
                    {
                        string t = line.Trim();
                        if (t.Length == 0) continue;
                        sb.AppendLine(t);
                        total += t.Length;
                    }
                    // This blank line follows every page, including the last one.
                    sb.AppendLine();
                }
            }
            if (total == 0) throw new InvalidOperationException(Lx.T("pdf_notext"));
            string path = Converter.UniquePath(dir, name, "txt");
            // The true argument makes the file start with a UTF-8 byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }
    }
}
