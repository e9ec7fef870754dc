using System.IO; using System.Linq;
using SkiaSharp;
namespace NordeTra;
public static class Converter
{
    // Las extensiones viajan en minúscula por toda la app. HEIF/TIF/JPEG son alias.
    public static bool IsImage(string p) => Img.Contains(NormExt(p));
    public static bool IsVideoCompressible(string p) { var e = NormExt(p); return Vid.Contains(e) && e != "gif"; }

    // El código del conversor solo conoce las formas canónicas (jpg, tiff, heic, ico,
    // aiff…). Una sola fuente de verdad: normaliza aquí cualquiera de los alias
    // (el formulario admite jpeg, tif, heif, icon, aif) y el código aguas abajo
    // compara y elige encoder contra la forma canónica.
    public static string NormExt(string p)
    {
        var e = Path.GetExtension(p).TrimStart('.').ToLowerInvariant();
        return e switch { "jpeg" => "jpg", "tif" => "tiff", "heif" => "heic", "icon" => "ico", "aif" => "aiff", _ => e };
    }

    public static string[] TargetFormats(string p)
    {
        // Una carpeta se empaqueta: la opción única es ZIP.
        if (Directory.Exists(p)) return new[] { "zip" };
        var e = NormExt(p);
        var src = (e == "svg" || Img.Contains(e)) ? ImgOut : Aud.Contains(e) ? AudOut :
                  Vid.Contains(e) ? VidOut.Where(x => e != "gif" ? true : x != "gif" && x != "mp3").ToArray() :
                  e == "pdf" ? new[] { "docx", "jpg", "png", "txt" } :
                  e == "gdoc" ? new[] { "pdf" } :
                  LibreOfficeManager.Supports(p) ? new[] { "pdf" } :
                  Txt.Contains(e) ? new[] { "pdf", "jpg", "png", "docx" } :
                  e == "zip" ? Array.Empty<string>() :
                  e == "rar" ? new[] { "zip" } : Array.Empty<string>();
        return src.Where(x => x != e).ToArray();   // nunca al mismo formato
    }

    public static readonly string[] DefaultFormats = { "png", "jpg", "webp", "tiff", "bmp", "ico", "pdf" };

    static readonly HashSet<string> Img = new() { "jpg", "png", "webp", "heic", "tiff", "avif", "bmp", "ico" };
    static readonly string[] ImgOut = { "jpg", "png", "webp", "heic", "tiff", "avif", "bmp", "ico", "pdf" };
    static readonly HashSet<string> Txt = new() { "txt" };
    static readonly HashSet<string> Aud = new() { "mp3", "m4a", "wav", "flac", "ogg", "opus", "aiff", "wma", "aac", "amr", "mka", "ac3", "weba", "oga", "mp2" };
    static readonly string[] AudOut = { "mp3", "m4a", "wav", "flac", "ogg", "opus", "aiff", "wma" };
    static readonly HashSet<string> Vid = new() { "mp4", "mov", "mkv", "webm", "avi", "wmv", "gif", "m4v" };
    static readonly string[] VidOut = { "mp4", "mov", "mkv", "webm", "avi", "wmv", "gif", "mp3" };

    public static string Convert(string src, string fmt, AppSettings s, Action<double>? progress = null)
    {
        bool isDir = Directory.Exists(src);
        if (!isDir && !File.Exists(src)) throw new FileNotFoundException(Lx.T("err_notfound"));
        fmt = fmt.ToLowerInvariant();
        var ext = isDir ? "" : NormExt(src);
        var targets = TargetFormats(src);            // path y extensión normalizados: jpeg==jpg, etc.
        if (!targets.Contains(fmt)) throw new NotSupportedException(Lx.T("cv_unsupported", fmt.ToUpperInvariant()));
        var dir = OutputDirFor(src, isDir, s);
        var name = isDir ? new DirectoryInfo(Path.TrimEndingDirectorySeparator(src)).Name : Path.GetFileNameWithoutExtension(src);
        if (isDir) return ArchiveTools.FolderTo(src, fmt, dir, name);
        if (ext == "rar") return ArchiveTools.RarToZip(src, dir, name);
        // Google Docs no lleva binario: se lanza la excepción que prepara el atajo.
        if (ext == "gdoc" && fmt == "pdf") throw GoogleDocsShortcut.OpenAndExplain(src);
        // Los documentos que admite LibreOffice se convierten a PDF con él.
        if (LibreOfficeManager.Supports(src) && fmt == "pdf") return LibreOfficeManager.ConvertToPdf(src, dir, s.LibreOfficePath, progress);
        if (ext == "pdf")
        {
            if (fmt == "docx") return PdfTools.ToDocx(src, dir, name);
            if (fmt == "txt") return PdfTxt.ToTxt(src, dir, name);
            return PdfTools.ToImages(src, fmt, dir, name);
        }
        if (Txt.Contains(ext))
        {
            // Texto plano: DOCX y PDF directos; las imágenes salen de un PDF temporal.
            if (fmt == "docx") return TextTools.ToDocx(src, dir, name);
            if (fmt == "pdf") return TextTools.ToPdf(src, dir, name);
            var tempPdf = TextTools.ToPdf(src, Path.GetTempPath(), "cc_" + Guid.NewGuid().ToString("N"));
            try { return PdfTools.ToImages(tempPdf, fmt, dir, name); }
            finally { try { File.Delete(tempPdf); } catch { } }
        }
        if (ext == "svg" || Img.Contains(ext)) return ConvertImage(src, ext, fmt, dir, name);
        return ConvertMedia(src, ext, fmt, dir, name, progress);
    }

    // "Original" guarda el archivo junto al origen en su carpeta real y, si esta no
    // admite escritura, cae a la carpeta de salida configurada.
    internal static string OutputDirFor(string src, bool isDir, AppSettings s)
    {
        if (s.UseOriginalFolder)
        {
            var parentDir = isDir ? Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(src))
                             : Path.GetDirectoryName(src);
            if (!string.IsNullOrEmpty(parentDir) && Writable(parentDir)) return parentDir;
        }
        var dir = string.IsNullOrWhiteSpace(s.OutputFolder) ? AppSettings.DefaultOutputFolder : s.OutputFolder;
        Directory.CreateDirectory(dir);
        return dir;
    }

    static bool Writable(string d)
    {
        try
        {
            var probe = Path.Combine(d, ".cc_" + Guid.NewGuid().ToString("N"));
            using (File.Create(probe)) { }
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    internal static string UniquePath(string d, string n, string e)
    {
        var path = Path.Combine(d, n + "." + e); int i = 1;
        while (File.Exists(path)) path = Path.Combine(d, $"{n} ({i++}).{e}");
        return path;
    }

    // Nombre libre para un directorio que se va a crear entero.
    internal static string UniqueDir(string d, string n)
    {
        var path = Path.Combine(d, n); int i = 1;
        while (Directory.Exists(path) || File.Exists(path)) path = Path.Combine(d, $"{n} ({i++})");
        return path;
    }

    // ---------------------------------------------------------------- IMÁGENES

    // SKBitmap envuelve memoria nativa: se libera. El SVG a PDF se dibuja
    // vectorial con SkiaSharp, sin pasar por un bitmap.
    static string ConvertImage(string src, string ext, string fmt, string dir, string name)
    {
        var path = UniquePath(dir, name, fmt);
        if (ext == "svg" && fmt == "pdf") { File.WriteAllBytes(path, SvgPdf(src)); return path; }
        using var bmp = Load(src, ext);
        File.WriteAllBytes(path, EncodeBitmap(bmp, fmt));
        return path;
    }

    static SKBitmap Load(string p, string e)
    {
        if (e == "svg") return RenderSvg(p);
        // HEIC (fotos de iPhone), AVIF e ICO los lee ImageMagick a PNG y se retoma
        // la ruta normal. Si aun así falla, no vale pasar a WPF sino avisar.
        if (e == "heic" || e == "avif" || e == "ico") return SKBitmap.Decode(MagickHelper.ToPng(p))
            ?? throw new InvalidOperationException(Lx.T("cv_heic"));
        // Mientras el propio SkiaSharp lea el formato se queda con él.
        var sk = SKBitmap.Decode(p);
        if (sk != null) return sk;
        // El resto lo lee el WIC del sistema a un SKBitmap.
        using var fs = File.OpenRead(p);
        var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(fs,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(dec.Frames[0]);
        using var ms = new MemoryStream(); enc.Save(ms);
        return SKBitmap.Decode(ms.ToArray()) ?? throw new InvalidOperationException(Lx.T("cv_image"));
    }

    static SKBitmap RenderSvg(string p)
    {
        using var svg = new Svg.Skia.SKSvg();
        svg.Load(p);
        var pic = svg.Picture ?? throw new InvalidOperationException(Lx.T("cv_svg"));
        // Base mínima legible: lado mayor a 1024 px; y tope de seguridad a 4096 px por lado.
        var r = pic.CullRect;
        float big = Math.Max(r.Width, r.Height), scale = big < 1024f ? 1024f / big : 1f;
        if (big * scale > 4096f) scale = 4096f / big;
        var bmp = new SKBitmap(new SKImageInfo((int)Math.Ceiling(r.Width * scale), (int)Math.Ceiling(r.Height * scale)));
        using var c = new SKCanvas(bmp);
        c.Clear(SKColors.Transparent);
        c.Scale(scale); c.Translate(-r.Left, -r.Top);
        c.DrawPicture(pic);
        return bmp;
    }

    // PDF vectorial del SVG. CreatePdf trabaja en puntos tipográficos (72 por
    // pulgada) y el SVG se declara en píxeles a 96 ppp, por eso la transformación 0.75.
    static byte[] SvgPdf(string p)
    {
        using var svg = new Svg.Skia.SKSvg();
        svg.Load(p);
        var pic = svg.Picture ?? throw new InvalidOperationException(Lx.T("cv_svg"));
        var r = pic.CullRect;
        using var mem = new MemoryStream();
        using (var doc = SKDocument.CreatePdf(mem))
        {
            var c = doc.BeginPage(r.Width * 0.75f, r.Height * 0.75f);
            c.Scale(0.75f); c.Translate(-r.Left, -r.Top);
            c.DrawPicture(pic);
            doc.EndPage(); doc.Close();
        }
        return mem.ToArray();
    }

    // PDF de una página con un bitmap ya cargado: no carga ningún fichero.
    static byte[] BitmapPdf(SKBitmap b)
    {
        using var mem = new MemoryStream();
        using (var doc = SKDocument.CreatePdf(mem))
        {
            const float k = 0.48f;                           // píxel a 150 ppp en pts a 72
            var c = doc.BeginPage(b.Width * k, b.Height * k);
            c.Scale(k);
            c.DrawBitmap(b, 0, 0);
            doc.EndPage(); doc.Close();
        }
        return mem.ToArray();
    }

    // Decide el codificador de cada formato de salida (Magick .NET o el de SkiaSharp):
    // PNG con calidad máxima, WEBP a 90, JPG con calidad 92 sobre fondo blanco, BMP/TIFF
    // por WIC, AVIF/HEIC/ICO vía Magick .NET. Se usa para cada página de un PDF y para una imagen.
    internal static byte[] EncodeBitmap(SKBitmap b, string f) => f switch
    {
        "png" => Encode(b, SKEncodedImageFormat.Png, 100),
        "webp" => Encode(b, SKEncodedImageFormat.Webp, 90),
        "jpg" => Flatten(b),
        "bmp" or "tiff" => WpfEncode(Encode(b, SKEncodedImageFormat.Png, 100), f),
        "avif" => MagickHelper.PngToAvif(Encode(b, SKEncodedImageFormat.Png, 100)),
        "heic" => MagickHelper.PngToHeic(Encode(b, SKEncodedImageFormat.Png, 100)),
        "ico" => MagickHelper.PngToIco(Encode(b, SKEncodedImageFormat.Png, 100)),
        "pdf" => BitmapPdf(b),
        _ => throw new NotSupportedException(Lx.T("cv_out")),
    };

    static byte[] Encode(SKBitmap b, SKEncodedImageFormat f, int q)
    {
        using var img = SKImage.FromBitmap(b);
        using var d = img.Encode(f, q);
        return d?.ToArray() ?? throw new InvalidOperationException(Lx.T("cv_encoder"));
    }

    // JPG no tiene canal alfa: las transparencias se aplastan sobre blanco antes de codificar.
    static byte[] Flatten(SKBitmap b)
    {
        using var flat = new SKBitmap(new SKImageInfo(b.Width, b.Height));
        using (var c = new SKCanvas(flat)) { c.Clear(SKColors.White); c.DrawBitmap(b, 0, 0); }
        return Encode(flat, SKEncodedImageFormat.Jpeg, 92);
    }

    // BMP y TIFF no están en SkiaSharp: por WIC (el JPEG/PNG/BMP/TIFF del sistema, sin DLLs extra).
    // HEIC también, cuando Magick no sabe escribirlo (extensiones HEIF y HEVC de Windows).
    internal static byte[] WpfEncode(byte[] b, string f)
    {
        using var ms = new MemoryStream(b);
        var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(ms,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        System.Windows.Media.Imaging.BitmapEncoder enc = f == "bmp" ? new System.Windows.Media.Imaging.BmpBitmapEncoder()
            : f == "heic" ? System.Windows.Media.Imaging.BitmapEncoder.Create(new Guid("e1e62521-6787-405b-a339-500715b5763f")) // GUID_ContainerFormatHeif
            : new System.Windows.Media.Imaging.TiffBitmapEncoder();
        enc.Frames.Add(dec.Frames[0]);
        using var o = new MemoryStream(); enc.Save(o); return o.ToArray();
    }

    // ------------------------------------------------------------------ MEDIA

    // ffmpeg embebido. MP4/MOV/MKV pasan por EncodeH264 con el bitrate del origen
    // acotado; el resto de formatos (webm, gif, audio) se arma con sus argumentos.
    static string ConvertMedia(string src, string ext, string fmt, string dir, string name, Action<double>? progress)
    {
        var ff = FfmpegManager.Ensure();
        var dest = UniquePath(dir, name, fmt);
        var args = new List<string> { "-y", "-i", src };
        if (fmt is "mp4" or "mov" or "mkv")
        {
            try
            {
                double? d = VideoTools.Duration(ff, src);
                long srcBitrate = VideoTools.Bitrate(ff, src) ?? 6_000_000;
                long vb = Math.Clamp(srcBitrate, 1_500_000, 40_000_000);
                VideoTools.EncodeH264(ff, src, dest, d, vb, "192k", progress);
            }
            catch
            {
                //In case of error, it removes the file it generated so as not to leave a corrupt output.
                try { if (File.Exists(dest)) File.Delete(dest); } catch { }
                throw;
            }
            return dest;
        }
        // Audio: ffmpeg elige formato por la extensión de salida y pide un encoder
        // por códec. -vn descarta una eventual carátula de vídeo adjunta.
        if (fmt is "mp3" or "wav" or "m4a" or "ogg" or "wma" or "flac" or "opus" or "aiff")
        {
            args.Add("-vn");
            if (fmt == "mp3") { if (!VideoTools.HasEncoder(ff, "libmp3lame")) throw new NotSupportedException(VideoTools.NoEnc("MP3")); args.AddRange(new[] { "-q:a", "2" }); }
            else if (fmt == "ogg") { if (!VideoTools.HasEncoder(ff, "libvorbis")) throw new NotSupportedException(VideoTools.NoEnc("OGG")); args.AddRange(new[] { "-c:a", "libvorbis", "-q:a", "5" }); }
            else if (fmt == "opus") { if (!VideoTools.HasEncoder(ff, "libopus")) throw new NotSupportedException(VideoTools.NoEnc("OPUS")); args.AddRange(new[] { "-c:a", "libopus", "-b:a", "128k" }); }
            else if (fmt == "wma") args.AddRange(new[] { "-c:a", "wmav2", "-b:a", "192k" });
            else if (fmt == "aiff") args.AddRange(new[] { "-c:a", "pcm_s16be" });
        }
        else if (fmt == "gif") args.AddRange(new[] { "-vf", "fps=12,scale=480:-1:flags=lanczos", "-loop", "0" });
        else if (fmt == "webm") args.AddRange(VideoTools.WebmArgs(ff));
        args.Add(dest);                                                   // el -f lo fija la extensión de salida
        try { VideoTools.RunFfmpeg(ff, args, VideoTools.Duration(ff, src), progress); }
        catch { try { if (File.Exists(dest)) File.Delete(dest); } catch { } throw; }
        return dest;
    }

    // ---------------------------------------------------------------- PDF nuevo

    // Convierte una o varias imágenes en un PDF (una página por elemento).
    // step informa del avance página a página: en un lote grande la conversión
    // tarda y la barra debe moverse por dentro, no solo de archivo en archivo.
    public static string ImagesToPdf(IReadOnlyList<string> files, string dir, string name,
        Action<int, int>? step = null)
    {
        var path = UniquePath(dir, name, "pdf");
        using (var fs = File.Create(path))
        using (var doc = SKDocument.CreatePdf(fs))
        {
            for (int i = 0; i < files.Count; i++)
            {
                step?.Invoke(i + 1, files.Count);
                var f = files[i];
                using var b = Load(f, NormExt(f));
                const float k = 0.48f;
                var c = doc.BeginPage(b.Width * k, b.Height * k);
                c.Scale(k);
                c.DrawBitmap(b, 0, 0);
                doc.EndPage();
            }
            doc.Close();
        }
        return path;
    }
}
