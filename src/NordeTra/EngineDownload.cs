/*
 * Finds, downloads and checks the Windows x64 LibreOffice installer. LibreOfficeAsync reads the
 * stable directory listing and tries version folders newest first until one holds a matching .msi.
 * It fetches the published SHA-256 if there is one, streams the file to the temp folder while
 * reporting progress, compares the hash, and then calls VerifyAsync. VerifyAsync uses Trusted
 * (WinVerifyTrust) and then checks the signing certificate's subject. Any failure after the
 * download starts deletes the file before rethrowing, so a path is returned only after the
 * signature check passes.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace NordeTra;

// Téléchargement de l'installateur officiel de LibreOffice (Windows x64, .msi) depuis le site de The Document Foundation,
// vérifié par sa somme SHA-256 publiée et par sa signature Authenticode avant d'être proposé.
internal static class EngineDownload
{
    const string Stable = "https://download.documentfoundation.org/libreoffice/stable/";
    const string Signer = "The Document Foundation";

    static string T(string fr, string en) => EngineState.T(fr, en);

    /// <summary>
    /// Returns the path of the checked installer. progress receives (bytes so far, Content-Length
    /// or null), and ct cancels every request, read, write and the hash.
    /// </summary>
    public static async Task<string> LibreOfficeAsync(IProgress<(long received, long? total)> progress, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("NordeTra/1.0");

        // La liste « stable » porte une ou deux versions ; la plus récente qui a déjà son .msi x64 l'emporte.
        string listing = await http.GetStringAsync(Stable, ct).ConfigureAwait(false);
        // Folder links such as 24.2.1/ and 7.6.4/ are compared as Version values, so 24.2.1 is
        // tried first; Distinct drops links that are listed twice.
        var versions = Regex.Matches(listing, "href=\"(\\d+(?:\\.\\d+)+)/\"").Select(m => m.Groups[1].Value)
            .Distinct().OrderByDescending(Version.Parse).ToList();
        string? url = null;
        foreach (var v in versions)
        {
            string folder = $"{Stable}{v}/win/x86_64/";
            string files;
            // If a version's win/x86_64 folder fails to load, that version is skipped and the
            // search goes on.
            try { files = await http.GetStringAsync(folder, ct).ConfigureAwait(false); }
            catch (HttpRequestException) { continue; }
            var m = Regex.Match(files, "href=\"(LibreOffice_[\\d.]+_Win_x86-64\\.msi)\"");
            // The first match wins; if no version has one, url stays null and the check below
            // throws.
            if (m.Success) { url = folder + m.Groups[1].Value; break; }
        }
        if (url == null) throw new InvalidOperationException(T("Installateur de LibreOffice introuvable sur le site officiel. Réessaie plus tard.",
            "The LibreOffice installer was not found on the official site. Try again later."));

        // Somme publiée par le site (MirrorBrain sert <fichier>.sha256).
        string? expected = null;
        // Takes the first 64-hex-digit token. With no match, Value is empty, which skips the hash
        // comparison, as a failed request does; cancellation is rethrown so it is not taken for a
        // missing checksum.
        try { expected = Regex.Match(await http.GetStringAsync(url + ".sha256", ct).ConfigureAwait(false), "\\b[0-9a-fA-F]{64}\\b").Value; }
        catch (OperationCanceledException) { throw; }
        catch { /* sans somme publiée, la signature Authenticode reste exigée */ }

        // The temp name is NordeTra- plus the installer's file name, so downloading again
        // overwrites the earlier file.
        string path = Path.Combine(Path.GetTempPath(), "NordeTra-" + url[(url.LastIndexOf('/') + 1)..]);
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed below
            // instead of being buffered in memory.
            var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // Le site renvoie vers un miroir ; HttpClient ne suit pas un renvoi https → http : on le suit ici (somme et signature font foi).
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } to)
            {
                response.Dispose();
                // Location may be relative, so it is resolved against the installer URL; only this
                // one redirect is followed by hand.
                response = await http.GetAsync(new Uri(new Uri(url), to), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            }
            using (response)
            {
                // A non-success status, including a second redirect, throws here before the output
                // file is created.
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var output = File.Create(path);
                var buffer = new byte[81920];
                long received = 0;
                var last = Stopwatch.StartNew();
                while (true)
                {
                    int read;
                    // A new linked source for each read gives every chunk its own 45-second limit
                    // while still honouring ct; a stalled read throws OperationCanceledException,
                    // and the catch deletes the file.
                    using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        readCts.CancelAfter(TimeSpan.FromSeconds(45));      // un miroir muet ne bloque pas indéfiniment
                        read = await source.ReadAsync(buffer, readCts.Token).ConfigureAwait(false);
                    }
                    if (read == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    received += read;
                    // Progress is reported at most about every 100 ms; the report after the loop
                    // makes sure the final count is seen.
                    if (last.ElapsedMilliseconds >= 100) { progress.Report((received, total)); last.Restart(); }
                }
                progress.Report((received, total));
            }
            // This runs after the using block, so the output stream is already closed before the
            // file is reopened for hashing.
            if (!string.IsNullOrEmpty(expected))
            {
                byte[] hash;
                using (var f = File.OpenRead(path)) hash = await SHA256.HashDataAsync(f, ct).ConfigureAwait(false);
                if (!Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(T("L’installateur téléchargé ne correspond pas à la somme publiée par LibreOffice. Il a été supprimé.",
                        "The downloaded installer does not match the checksum published by LibreOffice. It was deleted."));
            }
            await VerifyAsync(path, ct).ConfigureAwait(false);
            return path;
        }
        catch
        {
            // A failed delete is ignored so that the original exception reaches the caller.
            try { File.Delete(path); } catch { }
            throw;
        }
    }

    // Signature Authenticode de l'installateur (WinVerifyTrust), émise pour The Document Foundation.
    public static Task VerifyAsync(string path, CancellationToken ct) => Task.Run(() =>
    {
        // WinVerifyTrust blocks, so it runs on the thread pool; ct is checked only before it
        // starts.
        ct.ThrowIfCancellationRequested();
        string? subject = null;
        bool valid = Trusted(path);
        if (valid)
        {
#pragma warning disable SYSLIB0057   // le signataire Authenticode ne se lit que par CreateFromSignedFile
            // If no certificate can be read, subject stays null and the check below rejects the
            // file.
            try { using var cert = X509Certificate.CreateFromSignedFile(path); subject = cert.Subject; } catch { }
#pragma warning restore SYSLIB0057
        }
        if (!valid || subject == null || !subject.Contains(Signer, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(T("La signature de l’installateur de LibreOffice n’est pas valide. Ne le lance pas et télécharge-le à nouveau.",
                "The LibreOffice installer signature is not valid. Do not run it; download it again."));
    }, ct);

    /// <summary>
    /// True only when WinVerifyTrust returns 0. The path string and the file block are unmanaged
    /// memory freed in finally; they must stay alive through both calls because data.File points at
    /// them.
    /// </summary>
    static bool Trusted(string path)
    {
        IntPtr name = Marshal.StringToHGlobalUni(Path.GetFullPath(path));
        IntPtr file = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        try
        {
            Marshal.StructureToPtr(new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), FilePath = name }, file, false);
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2 /* WTD_UI_NONE */, RevocationChecks = 0 /* WTD_REVOKE_NONE */,
                UnionChoice = 1 /* WTD_CHOICE_FILE */, File = file, StateAction = 1 /* WTD_STATEACTION_VERIFY */
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   // WINTRUST_ACTION_GENERIC_VERIFY_V2
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // The close call releases the state that the verify call left in data.StateData, and
            // it is made whatever the first result was.
            data.StateAction = 2;                                              // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(name);
        }
    }

    /// <summary>
    /// Field order and types must match the native structures, since sequential layout keeps
    /// declaration order when the structs are marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct TrustFile { public uint Size; public IntPtr FilePath, FileHandle, KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData, UrlReference;
        public uint ProvFlags, UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll")]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);
}
