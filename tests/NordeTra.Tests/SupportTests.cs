/*
 * Checks the wheel menus built by Actions against real generated files. ConvertItems is checked
 * for image, audio, video, PDF and folder targets. ToolItems is checked for selections of one or
 * more files. Both are filtered by saved choices in the wheel settings. Image and Pdf write small
 * inputs with ImageMagick and SkiaSharp, while audio and video come from ffmpeg through TestEnv.
 * TestEnv.Settings also installs its result as WheelConfig.Settings, so changes to s reach
 * ConvertItems even though s is never passed to it. Two further tests cover how AppSettings.Load
 * corrects stored values and the messages from PdfInspector.Explain.
 */
using ImageMagick;
using SkiaSharp;
using Xunit;

namespace NordeTra.Tests;

// Menus des roues et leur filtre (Paramètres › Actions), réglages corrigés au chargement, messages d’erreur PDF.
public class SupportTests
{
    /// <summary>
    /// Keeps the menu order, so assertions compare order as well as content.
    /// </summary>
    static string[] Keys(WheelItem[] items) => items.Select(i => i.Key).ToArray();

    static string Image(string dir, string name)
    {
        string p = Path.Combine(dir, name);
        // "plasma:" makes ImageMagick generate a 64×48 picture; the extension of name picks the
        // format written (PNG or BMP).
        using var im = new MagickImage("plasma:", 64, 48);
        im.Write(p);
        return p;
    }

    static string Pdf(string dir, string name)
    {
        string p = Path.Combine(dir, name);
        using var fs = File.Create(p);
        // Skia writes a PDF with one empty 200×200 page; Close finishes the document before the
        // stream is disposed.
        using var doc = SKDocument.CreatePdf(fs);
        doc.BeginPage(200, 200);
        doc.EndPage();
        doc.Close();
        return p;
    }

    [Fact]
    public void WheelMenus_FollowTheKindOfSource()
    {
        var s = TestEnv.Settings();
        string d = TestEnv.Dir();
        string png = Image(d, "a.png"), png2 = Image(d, "b.png"), bmp = Image(d, "c.bmp");
        string pdf = Pdf(d, "a.pdf"), pdf2 = Pdf(d, "b.pdf");
        string mp3 = TestEnv.Ffmpeg(Path.Combine(d, "a.mp3"), "-f", "lavfi", "-i", "sine=duration=1");
        string wav = TestEnv.Ffmpeg(Path.Combine(d, "a.wav"), "-f", "lavfi", "-i", "sine=duration=1");
        string mp4 = TestEnv.Ffmpeg(Path.Combine(d, "a.mp4"), "-f", "lavfi", "-i", "testsrc=duration=1:size=160x120", "-pix_fmt", "yuv420p");
        string mp4b = Path.Combine(d, "b.mp4");
        // A copy of the first video gives a two-video selection without running ffmpeg again.
        File.Copy(mp4, mp4b);

        // The PNG list does not contain png itself; the first item is also checked for its
        // upper-case label.
        Assert.Equal(new[] { "jpg", "webp", "heic", "tiff", "avif", "bmp", "ico", "pdf" }, Keys(Actions.ConvertItems(png)));
        Assert.Equal("JPG", Actions.ConvertItems(png)[0].Label);
        Assert.Equal(new[] { "m4a", "wav", "flac", "ogg", "opus", "aiff", "wma" }, Keys(Actions.ConvertItems(mp3)));
        Assert.Equal(new[] { "mov", "mkv", "webm", "avi", "wmv", "gif", "mp3" }, Keys(Actions.ConvertItems(mp4)));
        Assert.Equal(new[] { "docx", "jpg", "png", "txt" }, Keys(Actions.ConvertItems(pdf)));
        // A folder only offers zip.
        Assert.Equal(new[] { "zip" }, Keys(Actions.ConvertItems(d)));

        // Outils : l’item Métadonnées s’ajoute quand MetadataTools prend en charge tous les fichiers.
        void Tools(string[] expected, params string[] files)
        {
            // The metadata item is removed before comparing, then checked on its own: it must be
            // present exactly when every selected file passes IsSupported.
            var keys = Keys(Actions.ToolItems(files, s));
            Assert.Equal(expected, keys.Where(k => k != "tool-meta-window"));
            Assert.Equal(files.All(MetadataTools.IsSupported), keys.Contains("tool-meta-window"));
        }
        Tools(["tool:compress-window"], pdf);
        // Two PDFs add merge ahead of compress.
        Tools(["tool:pdf-merge", "tool:compress-window"], pdf, pdf2);
        Tools(["tool:compress-window", "tool:edit-window"], mp3, wav);
        Tools(["tool:vcompress-window", "tool:vcrop-window", "tool:edit-window"], mp4);
        // With two videos, crop drops out and compress and edit remain.
        Tools(["tool:vcompress-window", "tool:edit-window"], mp4, mp4b);
        Tools(["tool:compress-window", "tool:crop-window", "menu:resize"], png);
        Tools(["tool:compress-window", "menu:resize"], png, png2);
        // For a BMP, the resize submenu items replace the tool list entirely.
        Tools(Keys(Actions.SubItems("menu:resize")), bmp); // BMP non compressible : les tailles directement
        Assert.Contains("tool-meta-window", Keys(Actions.ToolItems([png], s)));
    }

    [Fact]
    public void WheelConfig_UncheckedReorderedAndNewItems()
    {
        var s = TestEnv.Settings();
        string d = TestEnv.Dir();
        string png = Image(d, "a.png"), bmp = Image(d, "c.bmp");
        // Indexes the wheel points by key, such as "convert:image" and "tools:image".
        var points = WheelConfig.Points().ToDictionary(p => p.Key);

        // WEBP puis JPG cochés, le reste décoché ; AVIF n’existait pas au dernier enregistrement : il apparaît, coché.
        s.Wheel["convert:image"] = ["webp", "jpg"];
        // WheelKnown lists the items that existed at the last save. Leaving avif out makes it new,
        // so it is added checked after the saved order webp, jpg, while unlisted known items stay
        // hidden.
        s.WheelKnown["convert:image"] = Keys(points["convert:image"].Items).Where(k => k != "avif").ToList();
        Assert.Equal(new[] { "webp", "jpg", "avif" }, Keys(Actions.ConvertItems(png)));
        // Only the image conversion point was changed, so a PDF keeps all four default targets.
        Assert.Equal(4, Actions.ConvertItems(Pdf(d, "a.pdf")).Length); // les autres points ne changent pas

        // Redimensionner avant Compresser ; Recadrer et Métadonnées décochés. Les tailles directes d’un BMP passent.
        s.Wheel["tools:image"] = ["menu:resize", "tool:compress-window"];
        // Every item is marked as known, so crop and metadata, absent from the checked list, are
        // hidden.
        s.WheelKnown["tools:image"] = Keys(points["tools:image"].Items).ToList();
        Assert.Equal(new[] { "menu:resize", "tool:compress-window" }, Keys(Actions.ToolItems([png], s)));
        // The checked-item filter does not stop a BMP from getting the resize sizes directly.
        Assert.Equal(Keys(Actions.SubItems("menu:resize")), Keys(Actions.ToolItems([bmp], s)));
    }

    [Fact]
    public void SettingsLoad_CorrectsHandWrittenValues()
    {
        // Sous Linux, le dossier ApplicationData suit XDG_CONFIG_HOME.
        string? old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string d = TestEnv.Dir();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", d);
        try
        {
            Directory.CreateDirectory(Path.Combine(d, "NordeTra"));
            File.WriteAllText(Path.Combine(d, "NordeTra", "settings.json"),
                """{ "CustomResizeWidth": -5, "CustomResizeHeight": 30000, "Language": " ", "OutputFolder": "", "ThemeMode": "dark" }""");
            var s = AppSettings.Load();
            Assert.Equal((1000, 0, "auto", AppSettings.DefaultOutputFolder, "dark"),
                (s.CustomResizeWidth, s.CustomResizeHeight, s.Language, s.OutputFolder, s.ThemeMode));
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
    }

    [Fact]
    public void PdfInspector_MissingFileAndNotAPdf()
    {
        string d = TestEnv.Dir();
        string fake = Path.Combine(d, "fake.pdf");
        File.WriteAllText(fake, "Bonjour, je ne suis pas un PDF.");
        // A missing file with FileNotFoundException gives the pdfi_missing text.
        Assert.Equal(Lx.T("pdfi_missing"), PdfInspector.Explain(Path.Combine(d, "gone.pdf"), new FileNotFoundException()));
        // An existing file without a PDF header gives the pdfi_header text, whatever the exception
        // message says.
        Assert.Equal(Lx.T("pdfi_header"), PdfInspector.Explain(fake, new InvalidOperationException("bad")));
    }
}
