using System.Collections.Concurrent;
using ImageMagick;
using Xunit;

namespace NordeTra.Tests;

// Outils image par Actions.Execute : compression (équilibrée, forte, taille cible), redimensionnement, recadrage, aperçu.
public class ImageToolsTests
{
    static string Photo(string name, uint w, uint h)
    {
        string p = Path.Combine(TestEnv.Dir(), name);
        // Plasma noise with quality 98 makes a large JPEG that compression can visibly shrink.
        using var im = new MagickImage("plasma:", w, h) { Quality = 98 };
        im.Write(p);
        return p;
    }

    static (ExecResult Result, List<LogEntry> Log) Run(string file, string key, AppSettings s)
    {
        var log = new List<LogEntry>();
        return (Actions.Execute([file], key, s, log.Add), log);
    }

    static (uint, uint) Dim(string p)
    {
        using var im = new MagickImage(p);
        return (im.Width, im.Height);
    }

    [Fact]
    public void Compress_BalancedStrongAndTarget()
    {
        var s = TestEnv.Settings();
        string src = Photo("photo.jpg", 1200, 900);
        long size = new FileInfo(src).Length;
        long Out(string key) => new FileInfo(Run(src, key, s).Result.Outputs.Single()).Length;

        long balanced = Out("tool:compress-balanced"), strong = Out("tool:compress-strong");
        Assert.True(strong < balanced && balanced < size, $"{size} → {balanced} → {strong}");

        // The target size in bytes is part of the key. A third of the source is reachable, so no
        // info entry is logged.
        var (reached, log) = Run(src, $"tool:compress-target-{size / 3}", s);
        Assert.InRange(new FileInfo(reached.Outputs.Single()).Length, 1, size / 3);
        Assert.DoesNotContain(log, e => e.Kind == "info");

        // 100 bytes cannot be reached, so an info entry reports the size actually achieved.
        var (_, log2) = Run(src, "tool:compress-target-100", s);
        long after = log2.Single(e => e.Kind == "result").After;
        Assert.Contains(log2, e => e.Kind == "info" && e.Text == Lx.T("act_unreached", "photo.jpg", Fmt.Size(after)));
    }

    [Fact]
    public void ResizeCustomCropAndPreview()
    {
        var s = TestEnv.Settings();
        string big = Photo("big.jpg", 2000, 1500), small = Photo("small.jpg", 800, 600);

        // 2000×1500 is fitted to a 1280 px long side and keeps 4:3, giving 1280×960.
        Assert.Equal((1280u, 960u), Dim(Run(big, "tool:resize-max-1280", s).Result.Outputs.Single()));
        var (skipped, log) = Run(small, "tool:resize-max-1280", s); // plus petite : jamais agrandie
        Assert.Empty(skipped.Outputs);
        Assert.Equal(Lx.T("act_skipped", "small.jpg"), log.Single().Text);

        s.CustomResizeWidth = 400;
        // A height of 0 is derived from the aspect ratio, so a width of 400 gives 400×300.
        s.CustomResizeHeight = 0;
        Assert.Equal((400u, 300u), Dim(Run(big, "tool:resize-custom", s).Result.Outputs.Single()));
        // The last two numbers of the crop key give the output size.
        Assert.Equal((300u, 200u), Dim(Run(big, "tool:crop-10-20-300-200", s).Result.Outputs.Single()));

        var sessions = new ConcurrentDictionary<string, ImageSession>();
        var preview = Actions.Preview([big], "tool:resize-max-1280", s, sessions);
        Assert.Null(preview.Message);
        Assert.Equal(new FileInfo(big).Length, preview.Before);
        Assert.InRange(preview.After, 1, preview.Before - 1);
        // Preview sessions hold images and must be disposed.
        foreach (var session in sessions.Values) session.Dispose();
    }
}
