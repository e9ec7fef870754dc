using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using UglyToad.PdfPig;

namespace NordeTra
{
    static class PdfTools
    {
        /// <summary>
        /// Target resolution. Page sizes from the Windows API are in 96-per-inch units, so Render
        /// scales them by Dpi / 96.
        /// </summary>
        const double Dpi = 300;

        public static string ToImages(string src, string fmt, string dir, string name)
        {
            var file = Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(src)).AsTask().GetAwaiter().GetResult();
            var doc  = Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file).AsTask().GetAwaiter().GetResult();
            int n = (int)doc.PageCount;
            // A PDF with no pages writes nothing and fails here, before any folder is created.
            if (n == 0) throw new InvalidOperationException(Lx.T("pdf_empty_doc"));

            string pagesDir = null;
            string saveDir = dir;
            // A multi-page PDF gets its own subfolder named after the source. A single page is
            // written straight into dir.
            if (n > 1)
            {
                pagesDir = Converter.UniqueDir(dir, name);
                Directory.CreateDirectory(pagesDir);
                saveDir = pagesDir;
            }

            string first = "";
            for (int i = 0; i < n; i++)
            {
                using var p = doc.GetPage((uint)i);
                byte[] png = Render(p);
                byte[] bytes;
                if (fmt == "png")
                    bytes = png;
                else
                {
                    // The rendered PNG is decoded back into a bitmap so Converter.EncodeBitmap can
                    // write the requested format. A failed decode throws instead of passing null
                    // on.
                    using var bmp = SkiaSharp.SKBitmap.Decode(png) ?? throw new InvalidOperationException(Lx.T("cv_image"));
                    bytes = Converter.EncodeBitmap(bmp, fmt);
                }
                // Inside the per-document folder, pages are numbered from 1 and padded to three
                // digits. For example, i = 6 gives "name_page_007.png".
                string pagePath = n == 1
                    ? Converter.UniquePath(saveDir, name, fmt)
                    : Path.Combine(saveDir, $"{name}_page_{i + 1:000}.{fmt}");
                File.WriteAllBytes(pagePath, bytes);
                if (i == 0) first = pagePath;
            }
            // The caller gets the folder for multi-page output and the single file path otherwise.
            return pagesDir ?? first;
        }

        static byte[] Render(Windows.Data.Pdf.PdfPage p)
        {
            // For example, a page of 816 × 1056 units becomes 2550 × 3300 pixels.
            double w = p.Size.Width  * Dpi / 96.0;
            double h = p.Size.Height * Dpi / 96.0;
            double max = Math.Max(w, h);
            // Caps the longer side at 12000 pixels and keeps the aspect ratio. For example, a
            // 15625-pixel width gives k = 0.768, so the width becomes 12000 and the height shrinks
            // by the same factor.
            if (max > 12000)
            {
                double k = 12000 / max;
                w *= k;
                h *= k;
            }
            var o = new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth  = (uint)Math.Max(1, Math.Round(w)),
                DestinationHeight = (uint)Math.Max(1, Math.Round(h)),
                BackgroundColor   = Windows.UI.Color.FromArgb(255, 255, 255, 255)
            };
            // The page is rendered into an in-memory stream. Its byte size is then used to size
            // the buffer it is copied into.
            using var s = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            p.RenderToStreamAsync(s, o).AsTask().GetAwaiter().GetResult();
            uint len = (uint)s.Size;
            // Reading starts at offset 0, so the whole rendered image is copied regardless of
            // where rendering left the stream position.
            using var dr = new Windows.Storage.Streams.DataReader(s.GetInputStreamAt(0));
            dr.LoadAsync(len).AsTask().GetAwaiter().GetResult();
            var buf = new byte[len];
            dr.ReadBytes(buf);
            return buf;
        }

        public static string SanitizeName(string s)
        {
            s = (s ?? "").Trim();
            // For example, "  Report.PDF " becomes "Report". Only one trailing ".pdf" is removed.
            if (s.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c.ToString(), "");
            // Trailing dots are removed because Windows does not keep them at the end of a file
            // name. A result that is empty makes Merge fall back to a localized default name.
            return s.Trim().TrimEnd('.').Trim();
        }

        public static string Merge(IReadOnlyList<PageItem> pages, AppSettings s, string outputName)
        {
            if (pages.Count == 0) throw new InvalidOperationException(Lx.T("pdf_nopages_merge"));
            string name = SanitizeName(outputName ?? "");
            if (name.Length == 0) name = Lx.T("pdf_default");

            // Consecutive pages from the same file form one run. For example, A1, A2, B1, A3 gives
            // three runs: (A,[1,2]), (B,[1]), (A,[3]). This keeps the chosen page order in the
            // merged output.
            var runs = new List<(string File, List<int> Pages)>();
            foreach (var page in pages)
            {
                if (runs.Count > 0 && string.Equals(runs[^1].File, page.File, StringComparison.OrdinalIgnoreCase))
                    runs[^1].Pages.Add(page.Page);
                else
                    runs.Add((page.File, new List<int> { page.Page }));
            }

            // Each distinct path is read from disk once, with case ignored. A file that appears in
            // several runs reuses the same byte array.
            var bytesOf = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var docs  = new List<byte[]>();
            var takes = new List<IReadOnlyList<int>>();
            foreach (var r in runs)
            {
                if (!bytesOf.TryGetValue(r.File, out var bytes))
                {
                    bytes = File.ReadAllBytes(r.File);
                    bytesOf[r.File] = bytes;
                }
                docs.Add(bytes);
                takes.Add(r.Pages);
            }

            // The docs and takes lists run in parallel. Entry k of takes lists the pages taken
            // from entry k of docs.
            byte[] merged = UglyToad.PdfPig.Writer.PdfMerger.Merge(docs, takes);

            // The output folder is derived from the first selected page's source file.
            string dir = Converter.OutputDirFor(pages[0].File, false, s);
            string outPath = Converter.UniquePath(dir, name, "pdf");
            File.WriteAllBytes(outPath, merged);
            return outPath;
        }

        public static string ToDocx(string src, string dir, string name)
        {
            var paras = new List<string>();
            int total = 0;
            using (var doc = PdfDocument.Open(src))
            {
                foreach (var page in doc.GetPages())
                {
                    // A form-feed entry is added before each page's lines in the list given to
                    // WriteDocx.
                    paras.Add("\f");
                    string text = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page);
                    // Lines are trimmed and blank ones are dropped. total counts only visible
                    // characters, so a scanned PDF with no text layer ends at zero.
                    foreach (var line in text.Split('\n'))
                    {
                        string t = line.Trim();
                        if (t.Length == 0) continue;
                        paras.Add(t);
                        total += t.Length;
                    }
                }
            }
            if (total == 0) throw new InvalidOperationException(Lx.T("pdf_notext"));
            return OfficeXml.WriteDocx(paras, dir, name, false);
        }

        internal static void AddEntry(ZipArchive zip, string entryName, string text)
        {
            // Writes the entry as UTF-8 without a byte-order mark. Disposing the writer also
            // closes the entry stream.
            using var w = new StreamWriter(zip.CreateEntry(entryName).Open(), new System.Text.UTF8Encoding(false));
            w.Write(text);
        }
    }
}
