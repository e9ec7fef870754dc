/*
 * Runs document and archive conversions end to end through Actions.Execute, or Actions.MergeAndLog
 * for page merging, each time with fresh settings from TestEnv.Settings and files written into a
 * TestEnv.Dir folder. Each test checks the returned ExecResult (Ok, Errors, Outputs) together with
 * the LogEntry list the action filled. It then reads the produced files back: PDFs with PdfPig
 * text extraction, and DOCX or ZIP outputs through System.IO.Compression. Several tests feed one
 * output into a second conversion, so a later assertion depends on the earlier step succeeding.
 */
using System.IO.Compression;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace NordeTra.Tests;

// Documents et archives : SVG/TXT/PDF, LibreOffice, ZIP, .gdoc et fusion de pages PDF, par Actions.Execute / MergeAndLog.
public class DocumentTests
{
    /// <summary>
    /// Collects every LogEntry the action reports through log.Add, so a test can assert on both the
    /// result counts and the exact messages.
    /// </summary>
    static (ExecResult R, List<LogEntry> Log) Run(AppSettings s, string key, params string[] files)
    {
        var log = new List<LogEntry>();
        return (Actions.Execute(files, key, s, log.Add), log);
    }

    static string Write(string dir, string name, string text) { var p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }

    /// <summary>
    /// Returns one extracted string per page, so the array length is the page count and its order
    /// is the page order.
    /// </summary>
    static string[] PageTexts(string pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return doc.GetPages().Select(p => ContentOrderTextExtractor.GetText(p)).ToArray();
    }

    static string Entry(string zip, string name)
    {
        using var z = ZipFile.OpenRead(zip);
        using var r = new StreamReader(z.GetEntry(name)!.Open());
        return r.ReadToEnd();
    }

    /// <summary>
    /// Entries with an empty Name are directory entries and are skipped; sorting the full names
    /// keeps comparisons independent of the order entries were written.
    /// </summary>
    static string[] Entries(string zip)
    {
        using var z = ZipFile.OpenRead(zip);
        return z.Entries.Where(e => e.Name.Length > 0).Select(e => e.FullName).OrderBy(x => x).ToArray();
    }

    [Fact]
    public void Svg_to_pdf_gives_a_page_without_text()
    {
        var s = TestEnv.Settings();
        string svg = Write(TestEnv.Dir(), "forme.svg",
            "<svg xmlns='http://www.w3.org/2000/svg' width='200' height='100'><rect width='200' height='100' fill='red'/></svg>");
        var (r, _) = Run(s, "pdf", svg);
        // The output keeps the source stem, forme.svg becoming forme.pdf.
        string pdf = Assert.Single(r.Outputs);
        Assert.Equal("forme.pdf", Path.GetFileName(pdf));
        Assert.Single(PageTexts(pdf));

        // The PDF holds only a red rectangle, so PDF → TXT has nothing to extract and must fail
        // with one error and the pdf_notext message instead of writing an empty file.
        var (r2, log) = Run(s, "txt", pdf);
        Assert.Equal(1, r2.Errors);
        Assert.Empty(r2.Outputs);
        Assert.Contains(log, e => e.Kind == "error" && e.Text.Contains(Lx.T("pdf_notext")));
    }

    [Fact]
    public void Text_to_pdf_is_paginated_and_wrapped_and_reads_back()
    {
        var s = TestEnv.Settings();
        // The 300 words sit on one line, far wider than a page, which forces wrapping; mot299
        // checks that the last word survives it.
        string longLine = string.Join(" ", Enumerable.Range(0, 300).Select(i => "mot" + i));
        string txt = Write(TestEnv.Dir(), "notes.txt",
            "Bonjour Clémentine\n" + longLine + "\n" + string.Concat(Enumerable.Range(0, 80).Select(i => $"ligne {i}\n")) + "\fFin\n");
        var (r, _) = Run(s, "pdf", txt);
        string pdf = Assert.Single(r.Outputs);
        var pages = PageTexts(pdf);
        Assert.True(pages.Length >= 3);                        // plus de 48 lignes par page, puis le saut \f
        Assert.StartsWith("Bonjour Clémentine", pages[0]);
        Assert.Equal("Fin", pages[^1].Trim());
        Assert.Contains("mot299", string.Concat(pages));
        using (var doc = PdfDocument.Open(pdf))                // aucune ligne ne dépasse la marge droite
            Assert.All(doc.GetPages(), p => Assert.All(p.Letters, l => Assert.True(l.BoundingBox.Right <= 595 - 56 + 1)));

        // PDF → TXT et PDF → DOCX retrouvent le texte ; le DOCX ne commence pas par une page blanche.
        var (t, _) = Run(s, "txt", pdf);
        string back = File.ReadAllText(Assert.Single(t.Outputs));
        Assert.Contains("Bonjour Clémentine", back);
        Assert.Contains("ligne 79", back);
        var (d, _) = Run(s, "docx", pdf);
        string xml = Entry(Assert.Single(d.Outputs), "word/document.xml");
        Assert.Contains("Bonjour Clémentine", xml);
        Assert.Contains(">Fin<", xml);
        // Split yields one more piece than there are separators, so a 3-page PDF must give 2 page
        // breaks in the XML and 3 pieces.
        Assert.Equal(pages.Length - 1, xml.Split("w:type=\"page\"").Length - 1);
        // No break element may appear before the first text, or the DOCX would open on a blank
        // page.
        Assert.DoesNotContain("w:br", xml[..xml.IndexOf("Bonjour")]);
    }

    [Fact]
    public void Office_documents_convert_through_LibreOffice_unless_disabled()
    {
        var s = TestEnv.Settings();
        string dir = TestEnv.Dir();
        // The form feed splits the text into two pages; this DOCX becomes the LibreOffice input
        // below.
        var (d, _) = Run(s, "docx", Write(dir, "lettre.txt", "Première page\fSeconde page\n"));
        string docx = Assert.Single(d.Outputs);
        string odt = Path.Combine(dir, "texte.odt");
        // Builds the smallest ODT by hand: a mimetype entry, content.xml with one paragraph, and a
        // manifest listing both.
        using (var z = ZipFile.Open(odt, ZipArchiveMode.Create))
        {
            void Add(string n, string c) { using var w = new StreamWriter(z.CreateEntry(n, CompressionLevel.NoCompression).Open()); w.Write(c); }
            Add("mimetype", "application/vnd.oasis.opendocument.text");
            Add("content.xml", "<office:document-content xmlns:office='urn:oasis:names:tc:opendocument:xmlns:office:1.0' " +
                "xmlns:text='urn:oasis:names:tc:opendocument:xmlns:text:1.0' office:version='1.2'><office:body><office:text>" +
                "<text:p>Bonjour ODT</text:p></office:text></office:body></office:document-content>");
            Add("META-INF/manifest.xml", "<manifest:manifest xmlns:manifest='urn:oasis:names:tc:opendocument:xmlns:manifest:1.0' manifest:version='1.2'>" +
                "<manifest:file-entry manifest:full-path='/' manifest:media-type='application/vnd.oasis.opendocument.text'/>" +
                "<manifest:file-entry manifest:full-path='content.xml' manifest:media-type='text/xml'/></manifest:manifest>");
        }

        var (r, log) = Run(s, "pdf", docx, odt);
        // On failure the assertion message prints every log line, which shows why LibreOffice
        // refused a file.
        Assert.True(r.Ok == 2, string.Join("\n", log.Select(e => e.Text)));
        // Outputs follow the input order, and the page split from the form feed survives TXT →
        // DOCX → PDF.
        Assert.Equal(new[] { "Première page", "Seconde page" }, PageTexts(r.Outputs[0]).Select(x => x.Trim()));
        Assert.Equal("Bonjour ODT", Assert.Single(PageTexts(r.Outputs[1])).Trim());

        // With LibreOffice disabled, the same DOCX must fail once, write nothing, and log exactly
        // one error that names LibreOffice.
        s.LibreOfficeEnabled = false;
        var (off, offLog) = Run(s, "pdf", docx);
        Assert.Equal(1, off.Errors);
        Assert.Empty(off.Outputs);
        Assert.Contains("LibreOffice", Assert.Single(offLog, e => e.Kind == "error").Text);
    }

    [Fact]
    public void Folder_and_rar_become_zip()
    {
        var s = TestEnv.Settings();
        string folder = Path.Combine(TestEnv.Dir(), "dossier");
        Directory.CreateDirectory(Path.Combine(folder, "sous"));
        Write(folder, "a.txt", "A");
        Write(Path.Combine(folder, "sous"), "b.txt", "B");
        var (r, _) = Run(s, "zip", folder);
        string zip = Assert.Single(r.Outputs);
        Assert.Equal("dossier.zip", Path.GetFileName(zip));
        // Entries are prefixed by the folder name; backslashes are normalised so the check does
        // not depend on the separator written.
        Assert.Equal(new[] { "dossier/a.txt", "dossier/sous/b.txt" }, Entries(zip).Select(e => e.Replace('\\', '/')));
        // Because Entries sorts, index 1 is dossier/sous/b.txt.
        Assert.Equal("B", Entry(zip, Entries(zip)[1]));

        // Walks up from the test binaries until a directory containing .ci is found and takes it
        // as the repository root that holds stored.rar.
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, ".ci"))) root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root))!;
        var (rar, _) = Run(s, "zip", Path.Combine(root, "tests", "NordeTra.Tests", "stored.rar"));
        // Unlike the folder case, the RAR's entries are expected without a prefix from the archive
        // name.
        Assert.Equal(new[] { "docs/readme.txt", "notes.txt" }, Entries(Assert.Single(rar.Outputs)).Select(e => e.Replace('\\', '/')));
    }

    [Fact]
    public void Gdoc_with_a_link_that_is_not_google_is_explained()
    {
        var s = TestEnv.Settings();
        // The .gdoc JSON points outside Google, so the only log entry must carry the
        // gdoc_export_first explanation.
        var (r, log) = Run(s, "pdf", Write(TestEnv.Dir(), "doc.gdoc", "{\"url\": \"https://example.com/document\"}"));
        Assert.Equal(1, r.Errors);
        Assert.Empty(r.Outputs);
        Assert.Contains(Lx.T("gdoc_export_first"), Assert.Single(log).Text);
    }

    /// <summary>
    /// Writes one A4 page per string in 12-point Helvetica at (50, 700), so each page's extracted
    /// text is exactly that string.
    /// </summary>
    static string BuildPdf(string dir, string name, params string[] pages)
    {
        var b = new PdfDocumentBuilder();
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var t in pages) b.AddPage(PageSize.A4).AddText(t, 12, new PdfPoint(50, 700), font);
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, b.Build());
        return path;
    }

    [Fact]
    public void Merge_takes_the_chosen_pages_in_order()
    {
        var s = TestEnv.Settings();
        string dir = TestEnv.Dir();
        string a = BuildPdf(dir, "a.pdf", "A1", "A2"), b = BuildPdf(dir, "b.pdf", "B1", "B2");
        // Page numbers start at 1: (b, 2) is the page reading B2, so the expected merge order is
        // B2, A1, B1.
        var pages = new[] { (b, 2), (a, 1), (b, 1) }.Select(x => new PageItem { File = x.Item1, Page = x.Item2 }).ToList();
        var log = new List<LogEntry>();
        var r = Actions.MergeAndLog(pages, s, "fusion", log.Add);
        string pdf = Assert.Single(r.Outputs);
        // The merged file goes into s.OutputFolder, named from the given name plus .pdf.
        Assert.Equal(Path.Combine(s.OutputFolder, "fusion.pdf"), pdf);
        Assert.Equal(new[] { "B2", "A1", "B1" }, PageTexts(pdf).Select(x => x.Trim()));

        // Cleared so that Assert.Single below sees only the entry from the empty merge.
        log.Clear();
        // An empty page list counts as one error instead of producing an empty PDF.
        Assert.Equal(1, Actions.MergeAndLog(new List<PageItem>(), s, "vide", log.Add).Errors);
        Assert.Contains(Lx.T("pdf_nopages_merge"), Assert.Single(log).Text);
    }
}
