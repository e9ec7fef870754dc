/*
 * Finds, downloads and removes an ffmpeg executable for the app. Find checks the engine switch and
 * then a fixed search order. Ensure, Install, InstallWithProgress and Remove all go through one
 * lock, so an install and a removal never overlap. InstallCore streams the archive into a temp
 * file and checks its SHA-256 when the published checksum list names the asset. It then extracts
 * the bin executables, DLLs and license into the per-user tools folder, enables the engine and
 * raises Changed. Hosts supply the Log, Changed and Confirm callbacks, and Ensure downloads only
 * after Confirm returns true.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace NordeTra
{
    internal static class FfmpegManager
    {
        private const string BaseUrl = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/";
        private const string Asset = "ffmpeg-n8.1-latest-win64-lgpl-shared-8.1.zip";
        /// <summary>
        /// Single lock shared by every public install and remove path, so Remove cannot move the
        /// tools folder while extraction is writing into it.
        /// </summary>
        private static readonly object Gate = new();
        public static Action<string>? Log { get; set; }
        public static Action? Changed { get; set; }
        /// <summary>
        /// Asked with the consent text before an on-demand download; returning false, or leaving it
        /// unset, makes Ensure throw instead of downloading.
        /// </summary>
        public static Func<string, bool>? Confirm { get; set; }
        /// <summary>
        /// User-chosen executable, checked first; it is used only while the file exists, otherwise
        /// the normal search runs.
        /// </summary>
        public static string? CustomPath { get; set; }
        public static string ToolsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NordeTra", "tools");
        public static string Consent => Lx.T("ffmpeg_consent");
        /// <summary>
        /// Returns null whenever the engine is disabled, even if a copy is on disk; FindAvailable
        /// ignores that switch.
        /// </summary>
        public static string? Find() { return EngineState.FfmpegEnabled ? FindAvailable() : null; }
        public static string? FindAvailable()
        {
            if (!string.IsNullOrWhiteSpace(CustomPath) && File.Exists(CustomPath)) return CustomPath;
            // Search order is a tools folder beside the running exe, the per-user tools folder,
            // the exe folder itself, then each PATH entry in order; the first existing ffmpeg.exe
            // wins, and PATH entries are stripped of spaces and quotes.
            var here = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            var candidates = new List<string> { Path.Combine(here, "tools"), ToolsDir, here };
            candidates.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().Trim('"')));
            return candidates.Select(x => Path.Combine(x, "ffmpeg.exe")).FirstOrDefault(File.Exists);
        }

        public static bool IsInstalled => Find() != null;

        public static string Ensure()
        {
            lock (Gate)
            {
                // Checked before searching, so after Remove an ffmpeg elsewhere on PATH is not
                // silently picked up again.
                if (!EngineState.FfmpegEnabled) throw new InvalidOperationException(EngineState.T(
                    "FFmpeg a été retiré de Clémentine. Réactive-le dans Moteurs pour convertir ou modifier tes vidéos et audios.",
                    "FFmpeg was removed from Clémentine. Enable it in Engines to convert or edit video and audio."));
                var found = Find();
                if (found != null) return found;
                // The null-conditional call yields a bool?, so comparing with true treats a
                // missing callback like a refusal.
                if (Confirm?.Invoke(Consent) != true) throw new FileNotFoundException(Lx.T("ffmpeg_required"));
                InstallCore();
                // Searches again rather than assuming the tools path, because InstallCore enables
                // the engine and Find then resolves the new copy.
                return Find() ?? throw new FileNotFoundException(Lx.T("ffmpeg_missing"));
            }
        }

        public static void Install()
        {
            lock (Gate) InstallCore();
        }

        public static void InstallWithProgress(Action<long, long?>? progress, CancellationToken ct)
        {
            lock (Gate) InstallCore(progress, ct);
        }

        /// <summary>
        /// Only the copy in the per-user tools folder counts; copies on PATH or at CustomPath are
        /// never touched by Remove.
        /// </summary>
        public static string? InstalledByApp => File.Exists(Path.Combine(ToolsDir, "ffmpeg.exe"))
            ? Path.Combine(ToolsDir, "ffmpeg.exe") : null;

        public static void Remove()
        {
            lock (Gate)
            {
                if (Directory.Exists(ToolsDir) && InstalledByApp != null)
                {
                    // A junction or symbolic link is refused, so the recursive delete below never
                    // runs through a redirected folder.
                    if ((File.GetAttributes(ToolsDir) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Refusing to remove a redirected tools folder.");
                    // Rename first: other processes may still briefly hold a DLL, and the tools folder
                    // must be free again right away.
                    var holding = ToolsDir + "-removed-" + Guid.NewGuid().ToString("N");
                    Directory.Move(ToolsDir, holding);
                    // A failed delete is only logged: the tools folder has already been renamed
                    // away, so the leftover holding folder does not block a reinstall.
                    try { Directory.Delete(holding, recursive: true); }
                    catch { Log?.Invoke(EngineState.T("La copie FFmpeg retirée pourra être nettoyée après fermeture des applications qui l’utilisent.",
                        "The removed FFmpeg copy may need cleanup after applications using it are closed.")); }
                }
                // The engine is disabled even when no app-installed copy existed, so Find stops
                // returning other copies too.
                EngineState.SetFfmpeg(false);
                Changed?.Invoke();
            }
        }

        private static void InstallCore(Action<long, long?>? progress = null, CancellationToken ct = default)
        {
            Log?.Invoke(Lx.T("ffmpeg_dl"));
            // Unique temp name; the finally block deletes it on success, failure and cancellation
            // alike.
            var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            try
            {
                // The 30-minute limit bounds each request, while the read loop separately limits
                // each stalled read to 45 seconds.
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("NordeTra/1.0");
                string? expected = null;
                try
                {
                    var checksums = http.GetStringAsync(BaseUrl + "checksums.sha256", ct).GetAwaiter().GetResult();
                    // Matches 64 hex digits, whitespace, an optional binary-mode asterisk, then
                    // the exact asset name; with no match, expected stays null and the hash check
                    // is skipped.
                    var match = Regex.Match(checksums, "([0-9a-fA-F]{64})\\s+\\*?" + Regex.Escape(Asset));
                    if (match.Success) expected = match.Groups[1].Value;
                }
                catch (OperationCanceledException) { throw; }
                catch { /* checksum sidecars are best-effort; a missing one must not block an install. */ }
                // Only headers are awaited, so the body streams to disk instead of being buffered
                // in memory.
                using (var response = http.GetAsync(BaseUrl + Asset, HttpCompletionOption.ResponseHeadersRead, ct).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    using (var source = response.Content.ReadAsStream(ct))
                    using (var output = File.Create(zip))
                    {
                        var buffer = new byte[81920];
                        long totalRead = 0;
                        var last = Stopwatch.StartNew();
                        while (true)
                        {
                            ct.ThrowIfCancellationRequested();
                            int read;
                            // Linked token cancels on the caller's token or after 45 seconds
                            // without data, turning a stalled connection into an
                            // OperationCanceledException.
                            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                            {
                                readCts.CancelAfter(TimeSpan.FromSeconds(45));
                                read = source.ReadAsync(buffer, readCts.Token).AsTask().GetAwaiter().GetResult();
                            }
                            if (read == 0) break;
                            output.Write(buffer, 0, read);
                            totalRead += read;
                            // Progress is throttled to about every 100 ms; the total is null when
                            // the server sends no Content-Length.
                            if (last.ElapsedMilliseconds >= 100) { progress?.Invoke(totalRead, response.Content.Headers.ContentLength); last.Restart(); }
                        }
                        // Final report after the loop, so the caller sees the complete byte count
                        // even if the last chunk came within 100 ms.
                        progress?.Invoke(totalRead, response.Content.Headers.ContentLength);
                    }
                }
                if (expected != null)
                {
                    using var sha = SHA256.Create();
                    using var f = File.OpenRead(zip);
                    // ToHexString gives uppercase, so the comparison ignores case to match
                    // lowercase published hashes.
                    if (!Convert.ToHexString(sha.ComputeHash(f)).Equals(expected, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(Lx.T("ffmpeg_sha"));
                }
                using var archive = ZipFile.OpenRead(zip);
                // Keeps files under a bin folder that are ffmpeg.exe or DLLs; the empty-Name test
                // drops directory entries, and extraction by Name flattens any subfolders.
                var entries = archive.Entries.Where(x => x.Name.Length > 0 && x.FullName.Contains("/bin/", StringComparison.OrdinalIgnoreCase)
                    && (x.Name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase)
                        || x.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))).ToList();
                // Rejected before anything is written into the tools folder.
                if (!entries.Any(x => x.Name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(Lx.T("ffmpeg_noexe"));
                // Last cancellation point; once extraction starts it runs to the end.
                ct.ThrowIfCancellationRequested();
                Directory.CreateDirectory(ToolsDir);
                foreach (var entry in entries) entry.ExtractToFile(Path.Combine(ToolsDir, entry.Name), overwrite: true);
                var license = archive.Entries.FirstOrDefault(x => x.FullName.EndsWith("/LICENSE.txt", StringComparison.OrdinalIgnoreCase)
                    || x.FullName.EndsWith("/LICENSE", StringComparison.OrdinalIgnoreCase));
                if (license != null) license.ExtractToFile(Path.Combine(ToolsDir, "FFMPEG-LICENSE.txt"), overwrite: true);
                Log?.Invoke(Lx.T("ffmpeg_done", ToolsDir));
                // Enabled only after every entry was extracted without error.
                EngineState.SetFfmpeg(true);
                Changed?.Invoke();
            }
            finally
            {
                try { File.Delete(zip); } catch { }
            }
        }
    }
}
