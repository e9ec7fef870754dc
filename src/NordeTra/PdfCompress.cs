/*
 * Shrinks a PDF by rendering each page through the WinRT renderer, JPEG-encoding it with SkiaSharp
 * at a dpi and quality level, and writing a new PDF made of image pages. Balanced and strong modes
 * use fixed levels. Target mode binary-searches the ladder using estimates from up to four sampled
 * pages, then rebuilds a few times if the real file is still too big. A result is moved into dir
 * only when it is smaller than the source.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using Input = System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Win32;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Panel = System.Windows.Controls.Panel;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using WinRT;

namespace NordeTra;

// PDF -> PDF: each page is rendered to a raster, optionally resampled, and rebuilt
// as a new PDF. WinRT PdfDocument does the rendering. Supports target size.
internal static class PdfCompress
{
    /// <summary>
    /// These are the fixed levels for the strong and balanced modes; balanced maps to Light.
    /// </summary>
    public static readonly PdfLevel Light = new(150, 80);
    public static readonly PdfLevel Strong = new(96, 55);
    /// <summary>
    /// Levels run from highest resolution and quality down, so estimated sizes are expected to
    /// shrink with index, and Pick's binary search depends on that order.
    /// </summary>
    static readonly PdfLevel[] Ladder = [
        new(220, 85), new(150, 80), new(150, 65), new(120, 60),
        new(96, 55), new(80, 50), new(72, 45), new(60, 40), new(48, 35),
    ];
    const int SamplePages = 4;

    public static bool IsPdf(string p) => Converter.NormExt(p) == "pdf";

    // Open the document for the WinRT renderer. Any failure surfaces as an
    // explicit message instead of a blind failure.
    internal static Windows.Data.Pdf.PdfDocument Open(string src)
    {
        try
        {
            var file = Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(src)).AsTask().GetAwaiter().GetResult();
            return Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(PdfInspector.Explain(src, ex));
        }
    }

    // Render at the requested dpi, capping the longest side at 9000 px.
    static SKBitmap Render(Windows.Data.Pdf.PdfPage p, int dpi)
    {
        // Page size is in 1/96-inch units, so an 816-wide page at 150 dpi becomes 1275 px. Scaling
        // both sides by one factor keeps the aspect ratio.
        double w = p.Size.Width * dpi / 96.0, h = p.Size.Height * dpi / 96.0;
        double max = Math.Max(w, h);
        if (max > 9000)
        {
            double k = 9000 / max;
            w *= k;
            h *= k;
        }
        var opt = new Windows.Data.Pdf.PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Max(1, Math.Round(w)),
            DestinationHeight = (uint)Math.Max(1, Math.Round(h)),
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
        };
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        p.RenderToStreamAsync(stream, opt).AsTask().GetAwaiter().GetResult();
        // The rendered image bytes are copied out of the in-memory stream and decoded by
        // SkiaSharp; a failed decode becomes a localized error.
        uint n = (uint)stream.Size;
        using var reader = new Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0));
        reader.LoadAsync(n).AsTask().GetAwaiter().GetResult();
        var buf = new byte[(int)n];
        reader.ReadBytes(buf);
        return SKBitmap.Decode(buf) ?? throw new InvalidOperationException(Lx.T("cv_image"));
    }

    static int[] SampleIndexes(int count)
    {
        if (count <= SamplePages) return [.. Enumerable.Range(0, count)];
        // The samples are spread evenly, first and last included: 10 pages give indexes 0, 3, 6,
        // 9.
        return [.. Enumerable.Range(0, SamplePages).Select(i => (int)((long)i * (count - 1) / (SamplePages - 1))).Distinct()];
    }

    static long Estimate(Windows.Data.Pdf.PdfDocument doc, PdfLevel lv)
    {
        int n = (int)doc.PageCount;
        if (n == 0) throw new InvalidOperationException(Lx.T("pdf_empty_doc"));
        var idx = SampleIndexes(n);
        long sum = 0;
        foreach (var i in idx)
        {
            CancelContext.Token.ThrowIfCancellationRequested();
            using var p = doc.GetPage((uint)i);
            using var bmp = Render(p, lv.Dpi);
            using var jpg = bmp.Encode(SKEncodedImageFormat.Jpeg, lv.Quality);
            // Each sampled page counts as its JPEG size plus 400 bytes of per-page overhead.
            sum += jpg.Size + 400;
        }
        // The per-sample average is scaled to the full page count, plus 2048 bytes. Samples
        // totalling 400,000 bytes over 4 samples in a 10-page file give 1,002,048.
        return (long)(sum / (double)idx.Length * n) + 2048;
    }

    // Exposed for the UI's preview.
    public static long Estimate(string src, PdfLevel lv) => Estimate(Open(src), lv);

    // Lowest ladder index whose estimate fits within 95% of the target.
    static int Pick(Windows.Data.Pdf.PdfDocument doc, long target)
    {
        int lo = 0, hi = Ladder.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // Each probe renders the sampled pages again. The 5% margin leaves room for estimate
            // error, and if no level fits, lo ends on the last, smallest level.
            if (Estimate(doc, Ladder[mid]) <= target * 0.95) hi = mid; else lo = mid + 1;
        }
        return lo;
    }

    // Estimated size at the level picked for the target, and whether it fits.
    public static (long size, bool fits) TargetPreview(string src, long target)
    {
        var doc = Open(src);
        var lv = Ladder[Pick(doc, target)];
        // The size is estimated again at the picked level, and fit is judged against the full
        // target rather than the 95% bound.
        long size = Estimate(doc, lv);
        return (size, size <= target);
    }

    static long Build(Windows.Data.Pdf.PdfDocument doc, PdfLevel lv, string path, Action<double>? progress)
    {
        int n = (int)doc.PageCount;
        using (var fs = File.Create(path))
        using (var pdfDoc = SKDocument.CreatePdf(fs))
        {
            for (int i = 0; i < n; i++)
            {
                CancelContext.Token.ThrowIfCancellationRequested();
                using var page = doc.GetPage((uint)i);
                using var bmp = Render(page, lv.Dpi);
                using var jpg = bmp.Encode(SKEncodedImageFormat.Jpeg, lv.Quality);
                using var img = SKImage.FromEncodedData(jpg);
                // Multiplying by 0.75 turns 1/96-inch units into points, so the output page keeps
                // the source page's physical size.
                float pw = (float)(page.Size.Width * 0.75), ph = (float)(page.Size.Height * 0.75); // 72 dpi
                var canvas = pdfDoc.BeginPage(pw, ph);
                // Scaling maps the raster's pixels onto the page's point size, so the image fills
                // the page whatever dpi was used.
                canvas.Scale(pw / img.Width, ph / img.Height);
                canvas.DrawImage(img, 0, 0);
                pdfDoc.EndPage();
                progress?.Invoke((i + 1.0) / n);
            }
            // The length is read only after both usings dispose, so the written PDF is complete.
            pdfDoc.Close();
        }
        return new FileInfo(path).Length;
    }

    public static PdfCompressResult Run(string src, string mode, long target, string dir, Action<double> progress)
    {
        long original = new FileInfo(src).Length;
        var doc = Open(src);
        if (doc.PageCount == 0) throw new InvalidOperationException(Lx.T("pdf_empty_doc"));

        int level;
        PdfLevel lv;
        // Fixed modes use level -1 because they sit outside the ladder; any other mode string is
        // treated as target.
        if (mode == "strong") { lv = Strong; level = -1; }
        else if (mode == "balanced") { lv = Light; level = -1; }
        else
        {
            level = Pick(doc, target);
            lv = Ladder[level];
        }

        string tmp = Path.Combine(Path.GetTempPath(), "cc_" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            long size = Build(doc, lv, tmp, progress);
            bool meets = true;
            if (mode == "target")
            {
                // While the built file still exceeds the target, up to three more builds each step
                // one ladder level smaller into the same temp file, stopping at the last level.
                for (int k = 0; size > target && level < Ladder.Length - 1 && k < 3; k++)
                {
                    level++;
                    size = Build(doc, Ladder[level], tmp, progress);
                }
                meets = size <= target;
            }
            // No gain means no output file. The original size is reported for both sizes, and in
            // target mode fit is judged on the original size.
            if (size >= original)
                return new PdfCompressResult(null, original, original, true, mode != "target" || original <= target);
            string outPath = Converter.UniquePath(dir, Path.GetFileNameWithoutExtension(src) + "_compressed", "pdf");
            // After the move the temp file is gone, so the cleanup in finally has nothing to
            // delete.
            File.Move(tmp, outPath);
            return new PdfCompressResult(outPath, original, size, false, meets);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }
}
