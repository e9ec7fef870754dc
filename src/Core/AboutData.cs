/*
 * Supplies the About view's contents: two record types describe standalone engines and credited
 * third-party libraries, and AboutData builds lists of them. Engine role texts and a few
 * third-party names are picked between English and French each time a list is read, so the lists
 * follow the current language setting.
 */
namespace NordeTra;

/// <summary>A standalone engine and its pinned version.</summary>
public sealed record EngineInfo(string Name, string Version, string Role);

/// <summary>A runtime library and its license, credited in the third-party section.</summary>
public sealed record ThirdParty(string Name, string License, string Url);

/// <summary>Static content of the About view, in the selected interface language.</summary>
internal static class AboutData
{
    /// <summary>
    /// Uses exact string equality, so any value other than "en" (a regional variant or null, for
    /// example) selects the French text.
    /// </summary>
    private static bool En => Lx.Lang == "en";

    /// <summary>
    /// Each access builds a new list and re-evaluates En, so callers get the text for the language
    /// in effect at read time. These version numbers also appear inside the ThirdParties names, so
    /// both lists must be edited together.
    /// </summary>
    public static IReadOnlyList<EngineInfo> Engines =>
    [
        new("ImageMagick (Magick.NET)", "14.17.1", En ? "HEIC, AVIF and ICO images" : "Images HEIC, AVIF et ICO"),
        new("SkiaSharp", "4.148.0", En ? "Image conversion and rendering, PDF output" : "Conversion et rendu d’images, sortie PDF"),
        new("Svg.Skia", "5.2.3", En ? "SVG files" : "Fichiers SVG"),
        new("PdfPig", "0.1.15", En ? "Reading and merging PDFs" : "Lecture et assemblage de PDF"),
        new("SharpCompress", "0.48.0", En ? "ZIP and RAR archives" : "Archives ZIP et RAR"),
    ];

    /// <summary>
    /// This list is also rebuilt on every read. Only the FFmpeg, LibreOffice and .NET entries vary
    /// by language; the other names are fixed strings.
    /// </summary>
    public static IReadOnlyList<ThirdParty> ThirdParties =>
    [
        new("Magick.NET / ImageMagick 14.17.1", "Apache-2.0", "https://github.com/dlemstra/Magick.NET"),
        new("PdfPig 0.1.15", "Apache-2.0", "https://github.com/UglyToad/PdfPig"),
        new("SharpCompress 0.48.0", "MIT", "https://github.com/adamhathcock/sharpcompress"),
        new("Svg.Skia 5.2.3 (Svg.Model, Svg.Custom, Svg.SceneGraph, Svg.Animation, ShimSkiaSharp)", "MIT", "https://github.com/wieslawsoltes/Svg.Skia"),
        new("SkiaSharp 4.148.0 / HarfBuzzSharp 14.2.0", "MIT", "https://github.com/mono/SkiaSharp"),
        new("ExCSS 4.3.1", "MIT", "https://github.com/TylerBrinks/ExCSS"),
        new("Velopack 1.2.0", "MIT", "https://github.com/velopack/velopack"),
        new(En ? "FFmpeg (BtbN LGPL build, downloaded on demand)" : "FFmpeg (build LGPL BtbN, téléchargé à la demande)", "LGPL 2.1", "https://ffmpeg.org/download.html"),
        new(En ? "LibreOffice (installed separately)" : "LibreOffice (installé séparément)", "MPL-2.0", "https://www.libreoffice.org/licenses/"),
        new("Phosphor Icons", "MIT", "https://phosphoricons.com"),
        new("Inter", "SIL OFL 1.1", "https://rsms.me/inter/"),
        new("Instrument Serif", "SIL OFL 1.1", "https://github.com/Instrument/instrument-serif"),
        new(En ? ".NET and WPF" : ".NET et WPF", "MIT", "https://github.com/dotnet/wpf"),
    ];
}
