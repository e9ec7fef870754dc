/*
 * Probes media files with ffmpeg and caches one MediaInfo per path, compared case-insensitively.
 * Prepare reads the duration synchronously, then fills the entry on a background task: thumbnail
 * frames for video, otherwise a peak envelope and, where possible, a WAV preview proxy. Workers
 * write into the shared MediaInfo and raise Updated on the UI dispatcher as results arrive. Cancel
 * sets a stop flag that running loops poll, Reset clears the cache and that flag, and Cleanup
 * deletes proxies made so far.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;

namespace NordeTra;

internal sealed class MediaInfo
{
    public string File = "";
    /// <summary>
    /// Step is the seconds of source each Thumbs slot covers; Thumbnails sets it.
    /// </summary>
    public double Duration, Step = 1;
    public bool Video;
    public BitmapSource[] Thumbs = [];
    public float[] Peaks;
    public string Proxy;
    public bool ProxyFailed;
}

internal static class EditMedia
{
    static readonly Dictionary<string, MediaInfo> Cache = new(StringComparer.OrdinalIgnoreCase);
    static volatile bool stop;
    public static event Action Updated;

    public static void Reset()
    {
        lock (Cache) Cache.Clear();
        stop = false; 
        // Removes leftover preview proxies older than one hour; listing and deleting swallow
        // errors so Reset never throws.
        try { foreach (var f in Directory.GetFiles(Path.GetTempPath(), "cc_prev_*.wav")) if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-1)) { try { File.Delete(f); } catch { } } } catch { }
    }

    public static void Cancel() => stop = true;

    public static void Cleanup()
    {
        List<MediaInfo> all;
        lock (Cache) all = [.. Cache.Values];
        foreach (var i in all) if (i.Proxy != null) { try { File.Delete(i.Proxy); } catch { } }
    }

    public static MediaInfo Get(string file) { lock (Cache) return Cache.TryGetValue(file, out var i) ? i : null; }

    static void Notify() => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Updated?.Invoke());

    // Returns duration (0 if unknown). Metadata is read first, decoding runs async.
    public static double Prepare(string file, bool video)
    {
        // A cached file returns its stored duration without starting another fill.
        lock (Cache) if (Cache.TryGetValue(file, out var have)) return have.Duration;
        var ff = FfmpegManager.Ensure();
        var dur = VideoTools.Duration(ff, file) ?? 0;
        // An unknown or zero duration is not cached, so a later call probes the file again.
        if (dur <= 0) return 0;
        var info = new MediaInfo { File = file, Duration = dur, Video = video };
        lock (Cache) Cache[file] = info;
        _ = Task.Run(() => Fill(ff, info));
        return dur;
    }

    static void Fill(string ff, MediaInfo info)
    {
        try
        {
            if (info.Video) { Thumbnails(ff, info); return; }
            // Tries peaks plus proxy first; if ffmpeg exits non-zero, marks the proxy failed,
            // notifies, and reruns for peaks alone.
            if (!AudioPass(ff, info, true)) { info.ProxyFailed = true; Notify(); AudioPass(ff, info, false); }
        }
        catch { info.ProxyFailed = true; Notify(); }
    }

    // One sparse frame every ~2 s, three seeks at a time.
    static void Thumbnails(string ff, MediaInfo info)
    {
        // About one frame per two seconds, clamped to 8..48: 30 s gives 15 frames of 2 s, 10 s
        // gives 8 of 1.25 s, and 200 s gives 48 of about 4.17 s.
        var count = (int)Math.Clamp(Math.Ceiling(info.Duration / 2), 8, 48);
        var step = info.Duration / count;
        info.Step = step; info.Thumbs = new BitmapSource[count];
        int done = 0;
        Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = 3 }, i =>
        {
            if (stop) return;
            var path = Path.Combine(Path.GetTempPath(), "cc_th_" + Guid.NewGuid().ToString("N") + ".jpg");
            try
            {
                // Seeks to the middle of slot i and writes one frame, 72 px high, to a temp JPEG.
                VideoTools.RunFfmpeg(ff, ["-y", "-ss", ((i + 0.5) * step).ToString(CultureInfo.InvariantCulture), "-i", info.File, "-frames:v", "1", "-vf", "scale=-2:72", "-q:v", "6", path]);
                var b = new BitmapImage();
                // OnLoad reads the file during EndInit, so the finally block can delete it; Freeze
                // lets the UI thread use a bitmap built on a worker.
                b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad; b.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                b.UriSource = new Uri(path); b.EndInit(); b.Freeze();
                info.Thumbs[i] = b;
            }
            catch { }
            finally { try { File.Delete(path); } catch { } }
            if (Interlocked.Increment(ref done) % 4 == 0) Notify();
        });
        Notify();
    }

    // One ffmpeg pass: optional PCM wav proxy plus fixed 1200-bucket peaks from raw PCM on stdout.
    static bool AudioPass(string ff, MediaInfo info, bool withProxy)
    {
        var proxy = withProxy ? Path.Combine(Path.GetTempPath(), "cc_prev_" + Guid.NewGuid().ToString("N") + ".wav") : null;
        var isLong = info.Duration > 900;
        var psi = new ProcessStartInfo(ff) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        List<string> a = ["-v", "error", "-y", "-i", info.File, "-map", "0:a:0", "-vn", "-ac", "1", "-ar", "8000", "-f", "s16le", "pipe:1"];
        // The proxy is mono at 22050 Hz for files over 900 s, otherwise stereo at 44100 Hz; stdout
        // always carries 8 kHz mono PCM for peaks.
        if (proxy != null) a.AddRange(["-map", "0:a:0", "-vn", "-ac", isLong ? "1" : "2", "-ar", isLong ? "22050" : "44100", "-c:a", "pcm_s16le", proxy]);
        foreach (var x in a) psi.ArgumentList.Add(x);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(Lx.T("cv_ffmpeg"));
        // Drains stderr so a full pipe can't stall ffmpeg while stdout is read.
        p.StandardError.ReadToEndAsync();
        var peaks = new float[1200];
        // For 60 s this is 480000 samples over 1200 buckets, so 400 per bucket; samples past that
        // count land in the last bucket.
        var perBucket = Math.Max(1.0, info.Duration * 8000) / peaks.Length;
        var buf = new byte[1 << 16];
        var s = p.StandardOutput.BaseStream;
        long sample = 0; int carry = 0;
        while (!stop)
        {
            var r = s.Read(buf, carry, buf.Length - carry); if (r <= 0) break;
            carry += r;
            // Only whole two-byte little-endian samples are decoded; an odd trailing byte moves to
            // buf[0], and the next read appends after it.
            int n = carry & ~1;
            for (int i = 0; i < n; i += 2)
            {
                var v = (short)(buf[i] | (buf[i + 1] << 8));
                int k = (int)(sample / perBucket); if (k >= peaks.Length) k = peaks.Length - 1;
                var amp = Math.Abs(v) / 32768f;
                if (amp > peaks[k]) peaks[k] = amp;
                sample++;
            }
            if (carry > n) { buf[0] = buf[n]; carry = 1; } else carry = 0;
        }
        // On cancel, kills the process tree and deletes the partial proxy, returning true so Fill
        // does not retry.
        if (stop) { try { if (!p.HasExited) p.Kill(true); } catch { } if (proxy != null) { try { File.Delete(proxy); } catch { } } return true; }
        p.WaitForExit();
        if (p.ExitCode != 0) { if (proxy != null) { try { File.Delete(proxy); } catch { } } return false; }
        var m = peaks.Max();
        // Scales the loudest bucket to 1, so a maximum of 0.5 doubles every peak; near-silent
        // input is left unscaled.
        if (m > 0.001f) for (int i = 0; i < peaks.Length; i++) peaks[i] = Math.Min(1f, peaks[i] / m);
        info.Peaks = peaks;
        if (proxy != null && File.Exists(proxy)) info.Proxy = proxy; else if (proxy != null) info.ProxyFailed = true;
        Notify();
        return true;
    }
}
