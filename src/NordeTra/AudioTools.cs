namespace NordeTra;

/// <summary>
/// Path is null when Skipped. Before and After are byte sizes. Reached is always true for the fixed
/// levels; for "target" it says whether the size fits.
/// </summary>
internal sealed record AudioCompressResult(string Path, long Before, long After, bool Skipped, bool Reached);

/// <summary>
/// Audio par ffmpeg : le fichier garde son format quand FFmpeg sait l’écrire (sinon M4A/AAC).
/// Formats à pertes : on baisse le débit ; WAV, AIFF et FLAC : la fréquence et les canaux.
/// </summary>
internal static class AudioTools
{
    // Encodeur FFmpeg de chaque format audio gardé tel quel.
    static readonly Dictionary<string, string> Encoders = new()
    {
        ["mp3"] = "libmp3lame", ["m4a"] = "aac", ["aac"] = "aac", ["ogg"] = "libvorbis", ["oga"] = "libvorbis",
        ["opus"] = "libopus", ["mka"] = "libopus", ["wma"] = "wmav2", ["ac3"] = "ac3", ["mp2"] = "mp2",
        ["wav"] = "pcm_s16le", ["aiff"] = "pcm_s16be", ["flac"] = "flac",
    };

    // Paliers du plus léger au plus fort : débits (formats à pertes) ; fréquence et canaux (sans perte).
    static readonly int[] Kbps = [256, 192, 160, 128, 112, 96, 80, 64, 56, 48, 32];
    /// <summary>
    /// Lossless steps, lightest first. "balanced" uses Rates[1] (22050 Hz) and "strong" uses
    /// Rates[3] (16000 Hz mono).
    /// </summary>
    static readonly string[][] Rates =
        [["-ar", "32000"], ["-ar", "22050"], ["-ar", "22050", "-ac", "1"], ["-ar", "16000", "-ac", "1"], ["-ar", "11025", "-ac", "1"], ["-ar", "8000", "-ac", "1"]];

    // Les formats audio du convertisseur : les seules sources à qui il propose le WAV (le FLAC pour un WAV).
    public static bool IsAudio(string path) => Converter.TargetFormats(path) is var t && (t.Contains("wav") || t.Contains("flac"));

    /// <summary>Format de sortie d’un fichier audio et son encodeur.</summary>
    internal static (string Ext, string Encoder) OutFormat(string ff, string src)
    {
        string e = Converter.NormExt(src);
        // An extension missing from the table, or an encoder this FFmpeg lacks, falls back to
        // M4A/AAC.
        return Encoders.TryGetValue(e, out var enc) && VideoTools.HasEncoder(ff, enc) ? (e, enc) : ("m4a", "aac");
    }

    /// <summary>
    /// Lossless output cannot lower a bitrate, so its steps change the sample rate and channels
    /// instead.
    /// </summary>
    internal static bool Lossless(string encoder) => encoder == "flac" || encoder.StartsWith("pcm_");

    /// <summary>
    /// « balanced » / « strong » : deux niveaux fixes ; « target » : le premier palier qui tient dans la taille
    /// (d’après la durée), puis les suivants tant qu’elle est dépassée. Pas de gain : Skipped, rien n’est laissé.
    /// </summary>
    public static AudioCompressResult Compress(string src, string level, long targetBytes, string outDir, Action<double> progress)
    {
        var ff = FfmpegManager.Ensure();
        long before = new FileInfo(src).Length;
        var (ext, enc) = OutFormat(ff, src);
        bool lossless = Lossless(enc);
        double? duration = VideoTools.Duration(ff, src);
        string[][] steps = lossless
            ? level switch { "strong" => new[] { Rates[3] }, "balanced" => new[] { Rates[1] }, _ => Rates }
            : (level switch { "strong" => new[] { 64 }, "balanced" => new[] { 128 }, _ => Kbps }).Select(k => new[] { "-b:a", k + "k" }).ToArray();
        int i = 0;
        // A null or zero duration skips the estimate, and the loop then starts from the first
        // step. Lossless "target" always starts at Rates[0].
        if (level == "target" && !lossless && duration > 0)
        {
            // One kbps is 125 bytes per second, and 5% is kept as margin. At 128 kbps for 180 s
            // that is 2,880,000 bytes, so it fits only if targetBytes ≥ 3,031,579.
            i = Array.FindIndex(Kbps, k => k * 125.0 * duration.Value <= targetBytes * 0.95);
            // If no bitrate fits, start directly at the lowest one (32 kbps).
            if (i < 0) i = Kbps.Length - 1;
        }
        // The extension must be the output format's, since FFmpeg picks the container from it.
        string tmp = Path.Combine(Path.GetTempPath(), "cc_" + Guid.NewGuid().ToString("N") + "." + ext);
        try
        {
            long Encode(string[] step)
            {
                // Only the first audio stream is mapped; other streams are not written. -y lets
                // each retry overwrite the same temp file.
                VideoTools.RunFfmpeg(ff, ["-y", "-i", src, "-map", "0:a:0", "-c:a", enc, .. step, tmp], duration, progress);
                return new FileInfo(tmp).Length;
            }
            long size = Encode(steps[i]);
            while (level == "target" && size > targetBytes && i < steps.Length - 1) size = Encode(steps[++i]);
            // Without a gain nothing is kept and the finally block deletes the temp file. For
            // "target", Reached then depends on the original size.
            if (size >= before) return new AudioCompressResult(null!, before, before, true, level != "target" || before <= targetBytes);
            string dest = Converter.UniquePath(outDir, Path.GetFileNameWithoutExtension(src) + "_compressed", ext);
            // Once moved, the temp file no longer exists, so the finally block leaves the result
            // alone.
            File.Move(tmp, dest);
            return new AudioCompressResult(dest, before, size, false, level != "target" || size <= targetBytes);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }
}
