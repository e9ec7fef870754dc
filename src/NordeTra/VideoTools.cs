using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NordeTra;

/// <summary>
/// Vidéo par l’exécutable ffmpeg (le moteur Windows n’a pas de ffprobe) :
///   - durée, débit et dimensions lus dans ce que ffmpeg affiche de l’entrée ;
///   - toute sortie vidéo en H.264 + AAC (MP4), WebM en VP9/VP8 + Opus/Vorbis ;
///   - progression d’après le « time= » de ffmpeg, arrêt sur CancelContext.Token.
/// </summary>
internal static class VideoTools
{
    static readonly Regex TimeRx = new(@"time=(\d+):(\d{2}):(\d{2}(?:\.\d+)?)");
    static readonly Regex DurationRx = new(@"Duration: (\d+):(\d{2}):(\d{2}(?:\.\d+)?)");
    static readonly Regex BitrateRx = new(@"Duration: .*?bitrate: (\d+) kb/s");
    static readonly Regex VideoRx = new(@"Stream #\d+:\d+.*?: Video: .*?, (\d+)x(\d+)[\s,]");
    static readonly Regex FpsRx = new(@"Stream #\d+:\d+.*?: Video: .*?, (\d+(?:\.\d+)?) fps");
    static readonly Regex RotationRx = new(@"rotation of (-?\d+)");
    static readonly ConcurrentDictionary<string, HashSet<string>> EncoderCache = new(StringComparer.OrdinalIgnoreCase);

    // H.264 en 4:2:0 veut des côtés pairs (une source impaire, un GIF par exemple, est ramenée au pair).
    const string Even = "scale=trunc(iw/2)*2:trunc(ih/2)*2";

    // ---------------------------------------------------------------- lecture de l’entrée

    // Ce que « ffmpeg -i fichier » affiche de l’entrée (il finit en erreur faute de sortie : c’est attendu).
    internal static string InputInfo(string ff, string src) => Output(ff, "-hide_banner", "-nostdin", "-i", src);

    static string Output(string ff, params string[] args)
    {
        var psi = new ProcessStartInfo(ff) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8 };   // étiquettes accentuées
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(Lx.T("cv_ffmpeg"));
        var err = p.StandardError.ReadToEndAsync();
        string text = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return text;
    }

    static double Seconds(Match m) => int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60
        + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);

    public static double? Duration(string ff, string src) => Duration(InputInfo(ff, src));

    static double? Duration(string info)
    {
        var m = DurationRx.Match(info);
        return m.Success && Seconds(m) > 0 ? Seconds(m) : null;
    }

    /// <summary>Débit global du fichier en bits/s.</summary>
    public static long? Bitrate(string ff, string src)
    {
        var m = BitrateRx.Match(InputInfo(ff, src));
        return m.Success ? long.Parse(m.Groups[1].Value) * 1000 : null;
    }

    public static (int Width, int Height)? Dimensions(string ff, string src) => Dimensions(InputInfo(ff, src));

    // Taille de la première piste vidéo, telle qu’affichée : ffmpeg redresse une vidéo tournée
    // (téléphone) avant ses filtres, le recadrage se fait donc dans ce repère.
    static (int Width, int Height)? Dimensions(string info)
    {
        var m = VideoRx.Match(info);
        if (!m.Success) return null;
        int w = int.Parse(m.Groups[1].Value), h = int.Parse(m.Groups[2].Value);
        int next = info.IndexOf("Stream #", m.Index + 1, StringComparison.Ordinal);
        var r = RotationRx.Match(next < 0 ? info[m.Index..] : info[m.Index..next]);
        return r.Success && Math.Abs(int.Parse(r.Groups[1].Value)) % 180 == 90 ? (h, w) : (w, h);
    }

    static bool HasAudio(string info) => Regex.IsMatch(info, @"Stream #\d+:\d+.*?: Audio: ");

    static double Fps(string info)
    {
        var m = FpsRx.Match(info);
        return m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 30;
    }

    /// <summary>Encodeurs de cet exécutable (« ffmpeg -encoders »), lus une fois.</summary>
    public static bool HasEncoder(string ff, string name) => EncoderCache.GetOrAdd(ff, f =>
        Output(f, "-hide_banner", "-nostdin", "-encoders").Split('\n')
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(t => t.Length > 1 && t[0].Length == 6).Select(t => t[1]).ToHashSet()).Contains(name);

    public static string NoEnc(string format) => EngineState.T(
        $"Ce FFmpeg ne sait pas encoder en {format}.",
        $"This FFmpeg build cannot encode {format}.");

    // ---------------------------------------------------------------- exécution

    /// <summary>
    /// Lance ffmpeg (arguments sans shell). Progression : son « time= » rapporté à la durée.
    /// Annulation : ffmpeg est arrêté et OperationCanceledException levée. Échec : sa dernière ligne d’erreur.
    /// </summary>
    public static void RunFfmpeg(string ff, IEnumerable<string> args, double? duration = null, Action<double>? progress = null)
    {
        var token = CancelContext.Token;
        token.ThrowIfCancellationRequested();
        var psi = new ProcessStartInfo(ff) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var a in new[] { "-hide_banner", "-nostdin", "-v", "error", "-stats" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(Lx.T("cv_ffmpeg"));
        using var stop = token.Register(() => { try { p.Kill(true); } catch { } });
        string last = "";
        string? line;
        while ((line = p.StandardError.ReadLine()) != null)          // « time= » revient en \r : une ligne chacun
        {
            if (line.Contains("time="))
            {
                var m = TimeRx.Match(line);
                if (m.Success && duration > 0) progress?.Invoke(Math.Clamp(Seconds(m) / duration.Value, 0, 1));
            }
            else if (line.Trim() is { Length: > 0 } t && t != "Conversion failed!") last = t;
        }
        p.WaitForExit();
        token.ThrowIfCancellationRequested();
        if (p.ExitCode != 0) throw new InvalidOperationException(last.Length > 0 ? last : Lx.T("cv_ffmpeg"));
    }

    internal static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    // Codec H.264 : libx264 en qualité constante (crf) ou au débit donné ; sans libx264 (build LGPL
    // du moteur Windows), OpenH264 puis Media Foundation, au débit.
    static List<string> H264(string ff, long bitrate, int? crf = null)
    {
        string enc = new[] { "libx264", "libopenh264", "h264_mf" }.FirstOrDefault(e => HasEncoder(ff, e))
            ?? throw new NotSupportedException(NoEnc("H.264"));
        return enc == "libx264" && crf is int q
            ? ["-c:v", enc, "-preset", "medium", "-crf", q.ToString(CultureInfo.InvariantCulture)]
            : ["-c:v", enc, "-b:v", bitrate.ToString(CultureInfo.InvariantCulture)];
    }

    // Qualité d’origine gardée (recadrage, découpe, montage) : débit du fichier borné comme pour la conversion.
    static List<string> Keep(string ff, string src) => H264(ff, Math.Clamp(Bitrate(ff, src) ?? 6_000_000, 1_500_000, 40_000_000), 20);

    // Une entrée : sa première piste vidéo et sa première piste audio s’il y en a une.
    static List<string> One(string src, string filter = Even) => ["-i", src, "-map", "0:v:0", "-map", "0:a:0?", "-vf", filter];

    // Encodage H.264 + AAC ; une sortie ratée ou annulée est effacée.
    static void Encode(string ff, IEnumerable<string> input, IEnumerable<string> video, string audioBitrate, string dest,
        double? duration, Action<double>? progress)
    {
        List<string> args = ["-y", .. input, .. video, "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", audioBitrate];
        if (Converter.NormExt(dest) is "mp4" or "mov") args.AddRange(["-movflags", "+faststart"]);
        args.Add(dest);
        try { RunFfmpeg(ff, args, duration, progress); }
        catch { try { File.Delete(dest); } catch { } throw; }
    }

    public static void EncodeH264(string ff, string src, string dest, double? duration, long videoBitrate, string audioBitrate, Action<double>? progress)
        => Encode(ff, One(src), H264(ff, videoBitrate), audioBitrate, dest, duration, progress);

    /// <summary>Un extrait [Start, End] réencodé exactement (H.264 + AAC).</summary>
    internal static void EncodeClip(string ff, EditClip c, string dest, Action<double>? progress)
        => Encode(ff, ["-ss", N(c.Start), "-t", N(c.Length), .. One(c.File)], Keep(ff, c.File), "192k", dest, c.Length, progress);

    /// <summary>
    /// Extraits bout à bout réencodés : chacun ramené à la taille et à la cadence du premier,
    /// un silence pour ceux qui n’ont pas de son.
    /// </summary>
    internal static void EncodeJoin(string ff, IReadOnlyList<EditClip> clips, string dest, Action<double>? progress)
    {
        var infos = clips.Select(c => c.File).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(f => f, f => InputInfo(ff, f), StringComparer.OrdinalIgnoreCase);
        string head = infos[clips[0].File];
        var size = Dimensions(head);
        string fit = size is { } s
            ? $"scale={s.Width & ~1}:{s.Height & ~1}:force_original_aspect_ratio=decrease:force_divisible_by=2,pad={s.Width & ~1}:{s.Height & ~1}:-1:-1"
            : Even;
        string fps = N(Fps(head));
        bool sound = infos.Values.Any(HasAudio);
        List<string> input = [];
        var graph = new System.Text.StringBuilder();
        string pads = "";
        int n = 0;
        foreach (var c in clips)
        {
            input.AddRange(["-ss", N(c.Start), "-t", N(c.Length), "-i", c.File]);
            int i = n++;
            graph.Append($"[{i}:v:0]{fit},setsar=1,fps={fps}[v{i}];");
            pads += $"[v{i}]";
            if (!sound) continue;
            if (HasAudio(infos[c.File])) pads += $"[{i}:a:0]";
            else
            {
                input.AddRange(["-f", "lavfi", "-t", N(c.Length), "-i", "anullsrc=r=48000:cl=stereo"]);
                pads += $"[{n++}:a]";
            }
        }
        graph.Append($"{pads}concat=n={clips.Count}:v=1:a={(sound ? 1 : 0)}[v]" + (sound ? "[a]" : ""));
        input.AddRange(["-filter_complex", graph.ToString(), "-map", "[v]"]);
        if (sound) input.AddRange(["-map", "[a]"]);
        Encode(ff, input, Keep(ff, clips[0].File), "192k", dest, clips.Sum(c => c.Length), progress);
    }

    /// <summary>Arguments WebM : VP9, sinon VP8 ; Opus, sinon Vorbis.</summary>
    public static string[] WebmArgs(string ff)
    {
        string[] video = HasEncoder(ff, "libvpx-vp9")
            ? ["-c:v", "libvpx-vp9", "-crf", "32", "-b:v", "0", "-row-mt", "1", "-deadline", "good", "-cpu-used", "4"]
            : HasEncoder(ff, "libvpx") ? ["-c:v", "libvpx", "-crf", "10", "-b:v", "2M", "-deadline", "good", "-cpu-used", "4"]
            : throw new NotSupportedException(NoEnc("WebM (VP9/VP8)"));
        string[] audio = HasEncoder(ff, "libopus") ? ["-c:a", "libopus", "-b:a", "128k"]
            : HasEncoder(ff, "libvorbis") ? ["-c:a", "libvorbis", "-q:a", "5"]
            : throw new NotSupportedException(NoEnc("WebM (Opus/Vorbis)"));
        return [.. video, "-pix_fmt", "yuv420p", .. audio];
    }

    // ---------------------------------------------------------------- outils

    /// <summary>
    /// Compression en MP4 : « balanced » et « strong » sont deux niveaux de qualité fixes ;
    /// « target » vise la taille en octets d’après la durée.
    /// </summary>
    public static string Compress(string src, string level, long targetBytes, string outDir, Action<double> progress)
    {
        var ff = FfmpegManager.Ensure();
        double? duration = Duration(ff, src);
        List<string> video;
        string audio;
        if (level == "target")
        {
            if (duration is not > 0) throw new InvalidOperationException(Lx.T("vid_noduration"));
            long total = (long)(targetBytes * 8 * 0.95 / duration.Value);       // 5 % laissés au conteneur
            long a = total >= 1_000_000 ? 128_000 : 64_000;
            long v = Math.Max(total - a, 100_000);
            video = [.. H264(ff, v), "-maxrate", N(v), "-bufsize", N(v)];   // débit borné : la cible n’est pas dépassée
            audio = (a / 1000) + "k";
        }
        else
        {
            bool strong = level == "strong";
            long rate = Bitrate(ff, src) ?? 6_000_000;
            video = H264(ff, (long)(rate * (strong ? 0.35 : 0.6)), strong ? 28 : 23);
            audio = strong ? "96k" : "128k";
        }
        string dest = Converter.UniquePath(outDir, Path.GetFileNameWithoutExtension(src) + "_compressed", "mp4");
        Encode(ff, One(src), video, audio, dest, duration, progress);
        return dest;
    }

    /// <summary>Recadrage X, Y, largeur, hauteur (pixels de la vidéo) en MP4 H.264.</summary>
    public static string Crop(string src, int x, int y, int w, int h, string outDir, Action<double> progress)
    {
        var ff = FfmpegManager.Ensure();
        string dest = Converter.UniquePath(outDir, Path.GetFileNameWithoutExtension(src) + "_crop", "mp4");
        Encode(ff, One(src, $"crop={w & ~1}:{h & ~1}:{x}:{y}"), Keep(ff, src), "192k", dest, Duration(ff, src), progress);
        return dest;
    }

    /// <summary>
    /// Découpe aux secondes données : un nouveau dossier d’extraits MP4 (numérotés à partir de 1,
    /// les extraits sautés ne sont pas écrits). Précis = réencodé ; sinon copie des flux.
    /// </summary>
    public static string Split(string src, IReadOnlyList<double> cutPoints, bool precise, string outDir, Action<double> progress,
        IReadOnlySet<int> skippedClips)
    {
        var ff = FfmpegManager.Ensure();
        double end = Duration(ff, src) ?? throw new InvalidOperationException(Lx.T("vid_noduration"));
        List<double> bounds = [0, .. cutPoints, end];
        var kept = Enumerable.Range(1, bounds.Count - 1).Where(i => !skippedClips.Contains(i))
            .Select(i => (new EditClip(src, bounds[i - 1], bounds[i]), i)).ToList();
        string name = Path.GetFileNameWithoutExtension(src);
        return EditTools.Separate(ff, kept, null, precise, Converter.UniqueDir(outDir, name + "_split"), name, "mp4", progress);
    }
}
