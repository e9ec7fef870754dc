using ImageMagick;

namespace NordeTra;

// Formats que SkiaSharp ne lit ou n’écrit pas (HEIC, AVIF, ICO) : passage par Magick.NET, en PNG entre les deux.
internal static class MagickHelper
{
    // Qualité HEIC proche du JPG de Converter (l’AVIF prend la qualité standard d’ImageTools).
    const uint HeicQuality = 90;

    // Image décodée (première image du fichier ; pour un ICO, sa plus grande taille).
    public static MagickImage OpenImage(string path)
    {
        if (Converter.NormExt(path) != "ico") return new MagickImage(path);
        using var frames = new MagickImageCollection(path);
        return (MagickImage)frames.OrderByDescending(f => (long)f.Width * f.Height).First().Clone();
    }

    // HEIC / AVIF / ICO → octets PNG.
    public static byte[] ToPng(string path)
    {
        using var im = OpenImage(path);
        return im.ToByteArray(MagickFormat.Png);
    }

    public static byte[] PngToAvif(byte[] png)
    {
        using var im = new MagickImage(png);
        ImageTools.ApplyQuality(im, "avif");
        return im.ToByteArray(MagickFormat.Avif);
    }

    // Magick.NET lit le HEIC (libde265) mais n’embarque pas toujours d’encodeur HEVC : sans lui, l’encodeur HEIF
    // de Windows (WIC, extensions HEIF et HEVC) ; sans aucun des deux, on le dit clairement.
    public static byte[] PngToHeic(byte[] png)
    {
        if (MagickFormatInfo.Create(MagickFormat.Heic)?.SupportsWriting != true)
        {
            try { return Converter.WpfEncode(png, "heic"); }
            catch (Exception) { throw new NotSupportedException(Lx.T("cv_unsupported", "HEIC")); }
        }
        using var im = new MagickImage(png);
        im.Quality = HeicQuality;
        return im.ToByteArray(MagickFormat.Heic);
    }

    // Icône Windows : au plus 256 px de côté (réduite si besoin), carrée avec un fond transparent.
    public static byte[] PngToIco(byte[] png)
    {
        using var im = new MagickImage(png);
        im.Resize(new MagickGeometry(256, 256) { Greater = true });
        uint side = Math.Max(im.Width, im.Height);
        im.BackgroundColor = MagickColors.Transparent;
        im.Extent(side, side, Gravity.Center, MagickColors.Transparent);
        return im.ToByteArray(MagickFormat.Ico);
    }
}
