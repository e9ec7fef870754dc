using ImageMagick;
using System;
using System.Collections.Generic;
using System.IO;

namespace NordeTra;

/// <summary>
/// Compression et redimensionnement d’images :
///   - une seule implémentation pour l’estimation et la sortie ;
///   - format source non pris en charge : on le dit au lieu de produire un fichier brisé.
/// </summary>
internal static class ImageTools
{
    // Formats acceptés par la compression et par le redimensionnement.
    private static readonly HashSet<string> CompressExt = new() { "jpg", "png", "webp", "avif", "heic" };
    /// <summary>
    /// bmp and tiff can be resized but not compressed.
    /// </summary>
    private static readonly HashSet<string> ResizeExt = new() { "jpg", "png", "webp", "avif", "heic", "bmp", "tiff" };

    // Qualité par format de sortie (standard → compressé → allégé). WebP reprend les valeurs JPEG.
    private const int JpegStd = 90, JpegComp = 80, JpegLight = 60;
    private const int AvifStd = 70, AvifComp = 65, AvifLight = 45;

    public static bool CanCompress(string p) => CompressExt.Contains(Converter.NormExt(p));
    public static bool CanResize(string p) => ResizeExt.Contains(Converter.NormExt(p));

    /// <summary>
    /// HEIC output is written as JPEG, because FormatOf has no HEIC entry. Every other extension
    /// keeps its own format.
    /// </summary>
    public static string OutExt(string src) => Converter.NormExt(src) is "heic" ? "jpg" : Converter.NormExt(src);

    /// <summary>
    /// This throws for any extension not listed, including "heic", so callers map through OutExt
    /// first.
    /// </summary>
    private static MagickFormat FormatOf(string e) => e switch
    {
        "jpg" => MagickFormat.Jpeg,
        "png" => MagickFormat.Png,
        "webp" => MagickFormat.WebP,
        "avif" => MagickFormat.Avif,
        "bmp" => MagickFormat.Bmp,
        "tiff" => MagickFormat.Tiff,
        _ => throw new NotSupportedException(Lx.T("it_type")),
    };

    /// <summary>Rendu de l’image courante (déjà redressée) vers son format de sortie.</summary>
    public static byte[] BytesOf(MagickImage im, string e)
    {
        using var ms = new MemoryStream();
        im.Write(ms, FormatOf(e));
        return ms.ToArray();
    }

    /// <summary>Qualité selon le format de sortie. Rien pour PNG, BMP et TIFF.</summary>
    public static void ApplyQuality(MagickImage im, string outExt)
    {
        // Resize uses this too. PNG, BMP and TIFF keep the encoder defaults.
        if (outExt is "jpg" or "webp") im.Quality = JpegStd;
        else if (outExt == "avif") im.Quality = AvifStd;
    }

    /// <summary>
    /// Largeur/hauteur d’après l’entête du fichier, sans décoder les pixels. Les images
    /// sont souvent volumineuses : lire les seuls octets d’entête évite de figer
    /// l’interface au dépôt d’un dossier.
    /// </summary>
    public static (int W, int H, long Bytes, string Ext) Inspect(string p)
    {
        var info = new MagickImageInfo(p);
        uint w = info.Width, h = info.Height;
        // These four orientations are a quarter turn, so the displayed width and height swap. A
        // 4000×3000 header tagged RightTop reports 3000×4000, which matches the image after
        // AutoOrient.
        if (info.Orientation is OrientationType.LeftTop or OrientationType.RightTop
            or OrientationType.RightBottom or OrientationType.LeftBottom) (w, h) = (h, w);
        return ((int)w, (int)h, new FileInfo(p).Length, OutExt(p));
    }

    /// <summary>Image décodée et redressée : celle de la session si l’aperçu l’a ouverte.</summary>
    private static MagickImage Open(string src, ImageSession? session)
    {
        // The clone lets Strip, Quality and Resize below leave the session's image untouched. The
        // callers' using disposes only this copy.
        if (session != null) return session.Clone();
        var im = MagickHelper.OpenImage(src);
        // Pixels are turned to match the orientation tag, so the dimensions agree with Inspect.
        im.AutoOrient();
        return im;
    }

    /// <summary>
    /// Rendu complet à partir du SOURCE. Alimente aperçu, estimation et sortie :
    /// une seule fonction qui décide, une seule qui les affiche.
    /// </summary>
    /// <param name="session">Image à ne pas relire d’un fichier — voir ImageSession.</param>
    private static Rendered Render(string src, string key, AppSettings s, ImageSession? session)
    {
        if (key == "tool:compress-balanced") return Compress(src, strong: false, session);
        if (key == "tool:compress-strong") return Compress(src, strong: true, session);
        if (key.StartsWith("tool:compress-target-"))
            return CompressTarget(src, long.Parse(key["tool:compress-target-".Length..]), session);
        if (key.StartsWith("tool:resize-"))
            return Resize(src, key["tool:resize-".Length..], s, session);
        throw new NotSupportedException(Lx.T("it_tool"));
    }

    private static Rendered Compress(string src, bool strong, ImageSession? session)
    {
        if (!CanCompress(src)) throw new NotSupportedException(Lx.T("it_compress"));
        string e = OutExt(src);
        using var im = Open(src, session);
        // Metadata and profiles are dropped before any encode, as part of the saving.
        im.Strip();
        switch (e)
        {
            case "jpg" or "webp":
                im.Quality = (uint)(strong ? JpegLight : JpegComp);
                break;
            case "avif":
                im.Quality = (uint)(strong ? AvifLight : AvifComp);
                break;
            default:
                // PNG est sans perte : la réduction passe par la palette.
                im.Settings.SetDefine(MagickFormat.Png, "compression-level", "9");
                // 256 colours lets the encoder write an 8-bit palette.
                if (strong) im.Quantize(new QuantizeSettings { Colors = 256 });
                break;
        }
        return new(BytesOf(im, e), e, "_compressed", false, null);
    }

    // Recherche l’excès visuel minimal avant d’utiliser le redimensionnement.
    private static Rendered CompressTarget(string src, long target, ImageSession? session)
    {
        if (!CanCompress(src)) throw new NotSupportedException(Lx.T("it_compress"));
        string e = OutExt(src);
        using var im = Open(src, session);
        im.Strip();
        byte[]? best = null;
        bool within = false;

        if (e == "png")
        {
            im.Settings.SetDefine(MagickFormat.Png, "compression-level", "9");
            // Palettes are tried from most to fewest colours, and the first that fits is kept. If
            // none fits, best holds the 16-colour result.
            foreach (uint colors in new uint[] { 256, 128, 64, 32, 16 })
            {
                using var candidate = (MagickImage)im.Clone();
                candidate.Quantize(new QuantizeSettings { Colors = colors });
                best = BytesOf(candidate, e);
                if (best.Length <= target)
                {
                    within = true;
                    break;
                }
            }
        }
        else
        {
            // JPEG, WebP et AVIF disposent d’un réglage qualité continu.
            int low = 5, high = 95;
            // Binary search for the highest quality that fits the target, assuming size grows with
            // quality. Over 5..95 it needs at most 7 encodes. best always holds the last fitting
            // result, which is the highest quality that fit. It stays null if none fit.
            while (low <= high)
            {
                int mid = (low + high) / 2;
                im.Quality = (uint)mid;
                byte[] data = BytesOf(im, e);
                if (data.Length <= target)
                {
                    best = data;
                    within = true;
                    low = mid + 1;
                }
                else high = mid - 1;
            }
        }

        // Neither quality nor palette reached the target, so the dimensions shrink instead. Each
        // attempt rescales the unscaled image.
        if (!within)
        {
            double scale = 1;
            byte[]? current = best;
            for (int attempts = 0; attempts < 8 && !within; attempts++)
            {
                // With nothing encoded yet, this assumes twice the target, so the first scale is
                // √0.5 × 0.93 ≈ 0.66.
                long currentLength = current?.Length ?? target * 2;
                // Bytes follow area, which grows with the square of the linear scale, hence the
                // square root; the 0.93 undershoots slightly. A 400 KB result against a 100 KB
                // target gives 1 × √0.25 × 0.93 = 0.465. The scale never falls below 8 %.
                scale = Math.Max(.08, scale * Math.Sqrt((double)target / Math.Max(1, currentLength)) * .93);
                using var candidate = (MagickImage)im.Clone();
                candidate.Resize(new Percentage(scale * 100));
                if (e == "png") candidate.Quantize(new QuantizeSettings { Colors = 256 });
                else candidate.Quality = 70;
                current = BytesOf(candidate, e);
                best = current;
                if (current.Length <= target) within = true;
                // Gives up once the longer side is under 64 px, even if the target is still
                // missed.
                if (Math.Max(candidate.Width, candidate.Height) < 64) break;
            }
        }

        // A missed target still returns the smallest attempt, with a note giving its size. The
        // note keeps its "{0}" placeholder, which Run fills with the source file name.
        return new(best ?? Array.Empty<byte>(), e, "_compressed", false,
            within ? null : Lx.T("act_unreached", "{0}", Fmt.Size(best?.Length ?? 0)));
    }

    private static Rendered Resize(string src, string tail, AppSettings s, ImageSession? session)
    {
        if (!CanResize(src)) throw new NotSupportedException(Lx.T("it_resize_type"));
        string e = OutExt(src);

        // Taille cible et suffixe de nom, selon le mode de redimensionnement.
        Func<double, double, double> factor;
        Func<int, int, string> suffix;
        if (tail.StartsWith("max-"))
        {
            int n = int.Parse(tail[4..]);
            // This only shrinks: the factor is capped at 1, so an image already within n px comes
            // back as skipped. max-1920 on 4000×3000 gives 0.48 → 1920×1440.
            factor = (w, h) => Math.Min(1, n / Math.Max(w, h));
            suffix = (_, _) => $"_{n}px";
        }
        else if (tail.StartsWith("pct-"))
        {
            int n = int.Parse(tail[4..]);
            // Values above 100 enlarge the image.
            factor = (w, h) => n / 100.0;
            suffix = (_, _) => $"_{n}pct";
        }
        else if (tail == "custom" || tail.StartsWith("box-"))
        {
            int bw, bh;
            if (tail == "custom") { bw = s.CustomResizeWidth; bh = s.CustomResizeHeight; }
            else
            {
                var parts = tail[4..].Split('x');
                bw = int.Parse(parts[0]); bh = int.Parse(parts[1]);
            }
            // At least one side must be positive, otherwise the factor would be double.MaxValue.
            if (bw <= 0 && bh <= 0) throw new InvalidOperationException(Lx.T("it_nosize"));
            // A side of zero or less is unconstrained. The image fits inside the box with its
            // aspect ratio kept, and may be enlarged. Box 800×0 on 4000×3000 gives 0.2 → 800×600.
            factor = (w, h) => Math.Min(bw > 0 ? bw / w : double.MaxValue, bh > 0 ? bh / h : double.MaxValue);
            suffix = (nw, nh) => $"_{nw}x{nh}"; // les dimensions réelles font foi dans le nom
        }
        else throw new NotSupportedException(Lx.T("it_resize_unknown"));

        // Une seule ouverture : on lit les dimensions sur cette image elle-même.
        using var im = Open(src, session);
        double w0 = im.Width, h0 = im.Height;
        double f = factor(w0, h0);
        // Each side is rounded and kept at least 1 px, so a tiny factor never yields a zero
        // dimension.
        int nw = (int)Math.Max(1, Math.Round(w0 * f));
        int nh = (int)Math.Max(1, Math.Round(h0 * f));
        // Unchanged dimensions mean Skipped with empty data, and Run writes no file.
        if (nw == (int)w0 && nh == (int)h0) return new(Array.Empty<byte>(), e, "", true, null);

        im.Resize(new MagickGeometry($"{nw}x{nh}"));
        ApplyQuality(im, e);
        return new(BytesOf(im, e), e, suffix(nw, nh), false, null);
    }

    /// <summary>(octets d’origine, octets produits par l’outil) d’un élément. Octets calculés.</summary>
    public static (long Before, long After, bool AlreadySmaller) Estimate(string src, string key, AppSettings s,
        ImageSession? session)
    {
        var r = Render(src, key, s, session);
        long orig = new FileInfo(src).Length;
        // A skipped item reports the original size as both before and after.
        return r.Skipped ? (orig, orig, true) : (orig, r.Data.Length, false);
    }

    /// <summary>Produit le fichier de sortie. Ne passe plus par l’aperçu.</summary>
    public static ToolOutcome Run(string src, string key, AppSettings s)
    {
        var r = Render(src, key, s, null);
        long orig = new FileInfo(src).Length;
        if (r.Skipped) return new ToolOutcome(null, orig, orig, true, null);

        // The suffix sets the name apart from the source, and UniquePath avoids overwriting an
        // existing file.
        string dest = Converter.UniquePath(Converter.OutputDirFor(src, false, s),
            Path.GetFileNameWithoutExtension(src) + r.Suffix, r.Ext);
        File.WriteAllBytes(dest, r.Data); // fichier déjà abouti en mémoire
        string? note = r.Note == null ? null : string.Format(r.Note, Path.GetFileName(src));
        return new ToolOutcome(dest, orig, new FileInfo(dest).Length, false, note);
    }
}
