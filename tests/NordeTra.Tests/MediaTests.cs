/*
 * Runs audio and video actions through Actions.Execute against the system FFmpeg, on clips that
 * TestEnv.Ffmpeg generates from lavfi test sources. Out requires exactly one success and returns
 * its single output path; Dur probes the duration of a result. Action keys carry their parameters,
 * such as a byte target, a crop rectangle or a split plan, and edit plans are turned into a key by
 * EditPlans.Put. Other tests cover cancellation through the static CancelContext.Token and the
 * failure logged when FFmpeg is disabled.
 */
using Xunit;

namespace NordeTra.Tests;

// Audio et vidéo par FFmpeg (Debian) : conversions, compression, recadrage, découpe et montage par Actions.Execute.
public class MediaTests
{
    /// <summary>
    /// Used only by the Dur and VideoTools.Dimensions probes on results.
    /// </summary>
    const string Ff = "/usr/bin/ffmpeg";

    // Mire de 320x240 avec un son, une image clé par seconde, en haute qualité (la compression a de quoi gagner).
    static string Clip(string name, int seconds) => TestEnv.Ffmpeg(Path.Combine(TestEnv.Dir(), name),
        "-f", "lavfi", "-i", $"testsrc=duration={seconds}:size=320x240:rate=25", "-f", "lavfi", "-i", $"sine=duration={seconds}",
        "-c:v", "libx264", "-crf", "10", "-g", "25", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest");

    static (ExecResult R, List<LogEntry> Log) Run(AppSettings s, string key, params string[] files)
    {
        var log = new List<LogEntry>();
        return (Actions.Execute(files, key, s, log.Add), log);
    }

    /// <summary>
    /// Any result other than exactly one success fails, with the joined log texts as the message.
    /// </summary>
    static string Out(AppSettings s, string key, string file)
    {
        var (r, log) = Run(s, key, file);
        Assert.True(r.Ok == 1, string.Join(" | ", log.Select(l => l.Text)));
        return r.Outputs.Single();
    }

    /// <summary>
    /// A missing duration becomes 0, so it fails the InRange checks instead of throwing.
    /// </summary>
    static double Dur(string p) => VideoTools.Duration(Ff, p) ?? 0;

    [Fact]
    public void Convert_WavToMp3_Mp4ToWebmAndGif()
    {
        var s = TestEnv.Settings();
        string wav = TestEnv.Ffmpeg(Path.Combine(TestEnv.Dir(), "tone.wav"), "-f", "lavfi", "-i", "sine=duration=2");
        string mp4 = Clip("clip.mp4", 2);
        foreach (var (src, fmt) in new[] { (wav, "mp3"), (mp4, "webm"), (mp4, "gif") })
        {
            string o = Out(s, fmt, src);
            // Conversions keep the source stem and write into the output folder, for example
            // clip.mp4 → clip.webm.
            Assert.Equal(Path.Combine(s.OutputFolder, Path.GetFileNameWithoutExtension(src) + "." + fmt), o);
            Assert.InRange(Dur(o), 1.8, 2.2);
        }
    }

    [Fact]
    public void AudioCompress_StrongIsSmaller_TargetIsMet()
    {
        var s = TestEnv.Settings();
        // Encoded at 320 kbit/s so the strong preset has room to more than halve the size.
        string mp3 = TestEnv.Ffmpeg(Path.Combine(TestEnv.Dir(), "song.mp3"), "-f", "lavfi", "-i", "sine=duration=4", "-b:a", "320k");
        long size = new FileInfo(mp3).Length;

        string strong = Out(s, "tool:acompress-strong", mp3);
        Assert.Equal(Path.Combine(s.OutputFolder, "song_compressed.mp3"), strong);
        Assert.True(new FileInfo(strong).Length < size / 2);

        // The key carries a 40000-byte target; the size must be at or under it, and every log
        // entry must be a "result".
        var (r, log) = Run(s, "tool:acompress-target-40000", mp3);
        Assert.True(new FileInfo(r.Outputs.Single()).Length <= 40000);
        Assert.DoesNotContain(log, l => l.Kind != "result");

        // Aucun palier ne gagne sur un MP3 à 8 kbit/s : l’original est gardé, et il dépasse la cible.
        string thin = TestEnv.Ffmpeg(Path.Combine(TestEnv.Dir(), "thin.mp3"), "-f", "lavfi", "-i", "sine=duration=4", "-ar", "8000", "-b:a", "8k");
        // Calls Compress directly with mode "target" and a 1000-byte goal, using a logger that
        // drops all messages.
        var kept = AudioTools.Compress(thin, "target", 1000, s.OutputFolder, _ => { });
        Assert.Equal((true, false), (kept.Skipped, kept.Reached));
    }

    [Fact]
    public void VideoTools_CompressCropAndSplit()
    {
        var s = TestEnv.Settings();
        string mp4 = Clip("clip.mp4", 3);

        string small = Out(s, "tool:vcompress-balanced", mp4);
        Assert.True(new FileInfo(small).Length < new FileInfo(mp4).Length);

        // Une image bruitée que le débit moyen seul laisse dépasser la cible.
        string noise = TestEnv.Ffmpeg(Path.Combine(TestEnv.Dir(), "noise.mp4"), "-f", "lavfi", "-i", "testsrc2=duration=3:size=640x360:rate=25",
            "-vf", "noise=alls=30:allf=t", "-c:v", "libx264", "-crf", "18", "-pix_fmt", "yuv420p");
        Assert.True(new FileInfo(Out(s, "tool:vcompress-target-1000000", noise)).Length <= 1_000_000);

        string crop = Out(s, "tool:vcrop-0-0-160-120", mp4);
        Assert.Equal(Path.Combine(s.OutputFolder, "clip_crop.mp4"), crop);
        // The four crop numbers end in 160 and 120, which the probed dimensions must match.
        Assert.Equal((160, 120), VideoTools.Dimensions(Ff, crop));

        // Split actions return a folder; its file names are listed in sorted order.
        string[] Clips(string key) => Directory.GetFiles(Out(s, key, mp4)).Select(Path.GetFileName).Order().ToArray()!;
        // Cuts at 1 s and 2 s on a 3-second clip give three pieces, numbered from 1.
        Assert.Equal(["clip_1.mp4", "clip_2.mp4", "clip_3.mp4"], Clips("tool:vsplit-fast-1_2"));
        // With x2 in the key, the expected folder lacks the second piece and keeps clip_1 and
        // clip_3.
        Assert.Equal(["clip_1.mp4", "clip_3.mp4"], Clips("tool:vsplit-precise-1_2-x2"));
    }

    [Fact]
    public void Edit_MergeSumsClips_SeparateGivesOneFileEach()
    {
        var s = TestEnv.Settings();
        string a = Clip("a.mp4", 3), b = Clip("b.mp4", 3);
        // Each clip is (file, start, end): 0–1.5 gives 1.5 s and 0.5–2.5 gives 2 s, 3.5 s once
        // merged.
        List<EditClip> clips = [new(a, 0, 1.5), new(b, 0.5, 2.5)];

        // The plan travels as an action key, and the output is named from file a with _edit.
        string merged = Out(s, EditPlans.Put(new EditPlan { Clips = clips, Merge = true, Precise = true, Video = true }), a);
        Assert.Equal(Path.Combine(s.OutputFolder, "a_edit.mp4"), merged);
        Assert.InRange(Dur(merged), 3.3, 3.7);

        // Without Merge, each clip becomes its own file in a returned folder, two here.
        string dir = Out(s, EditPlans.Put(new EditPlan { Clips = clips, Video = true }), a);
        Assert.Equal(2, Directory.GetFiles(dir).Length);

        // Audio : filtre concat, le format WAV gardé.
        string Wav(string n) => TestEnv.Ffmpeg(Path.Combine(TestEnv.Dir(), n), "-f", "lavfi", "-i", "sine=duration=3");
        string wa = Wav("a.wav");
        // Same 1.5 + 2 = 3.5 s plan without Video; the WAV extension is kept in a_edit.wav.
        string audio = Out(s, EditPlans.Put(new EditPlan { Clips = [new(wa, 0, 1.5), new(Wav("b.wav"), 0.5, 2.5)], Merge = true }), wa);
        Assert.Equal(Path.Combine(s.OutputFolder, "a_edit.wav"), audio);
        Assert.InRange(Dur(audio), 3.4, 3.6);
    }

    [Fact]
    public void CancelledRun_LogsCancelled_LeavesNothing()
    {
        var s = TestEnv.Settings();
        // Twenty seconds keep encoding running when the first progress report arrives.
        string a = Clip("a.mp4", 20);
        using var cts = new CancellationTokenSource();
        // The token is static and shared, so the finally block resets it to keep later tests from
        // being cancelled.
        CancelContext.Token = cts.Token;
        try
        {
            // Annulé pendant l’encodage, au premier « time= » de FFmpeg.
            var log = new List<LogEntry>();
            var r = Actions.Execute([a], "webm", s, log.Add, new ProgressSink { Fraction = _ => cts.Cancel() });
            Assert.Empty(r.Outputs);
            Assert.Contains(log, l => l.Text == Lx.T("prog_cancelled"));
            // The partly written output must be gone, leaving the output folder empty.
            Assert.Empty(Directory.GetFileSystemEntries(s.OutputFolder));
        }
        finally { CancelContext.Token = default; }
    }

    [Fact]
    public void FfmpegDisabled_ConversionFailsWithEnsureMessage()
    {
        var s = TestEnv.Settings();
        string wav = TestEnv.Ffmpeg(Path.Combine(TestEnv.Dir(), "tone.wav"), "-f", "lavfi", "-i", "sine=duration=1");
        s.FfmpegEnabled = false;
        // Ensure throws once FFmpeg is disabled; its message is captured so the logged conversion
        // error can be matched against it.
        string message = Assert.Throws<InvalidOperationException>(FfmpegManager.Ensure).Message;

        var (r, log) = Run(s, "mp3", wav);
        Assert.Equal(0, r.Ok);
        Assert.Contains(log, l => l.Kind == "error" && l.Text.Contains(message));
        // The failed conversion must leave nothing in the output folder.
        Assert.Empty(Directory.GetFileSystemEntries(s.OutputFolder));
    }
}
