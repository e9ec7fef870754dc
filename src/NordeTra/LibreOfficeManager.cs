using System.Diagnostics;

namespace NordeTra;

// LibreOffice : moteur facultatif des conversions Word/OpenDocument → PDF (soffice en mode headless).
internal static class LibreOfficeManager
{
    static readonly string[] Exts = { ".doc", ".docx", ".odt" };
    static readonly string[] Names = { "soffice.exe", "soffice" };     // Windows d'abord
    static readonly TimeSpan Limit = TimeSpan.FromMinutes(10);

    static string T(string fr, string en) => EngineState.T(fr, en);

    public static bool Supports(string path) => Exts.Contains(Path.GetExtension(path).ToLowerInvariant());

    // Null tant que LibreOffice est désactivé dans Moteurs, même s'il est installé.
    public static string? Find(string? customPath) => EngineState.OfficeEnabled ? FindAvailable(customPath) : null;

    // Le chemin choisi s'il existe, sinon les dossiers d'installation habituels, puis le PATH.
    public static string? FindAvailable(string? customPath)
    {
        if (!string.IsNullOrWhiteSpace(customPath) && File.Exists(customPath)) return customPath;
        var dirs = new List<string>();
        foreach (var pf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string root = Environment.GetFolderPath(pf);
            if (root.Length > 0) dirs.Add(Path.Combine(root, "LibreOffice", "program"));
        }
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().Trim('"')));
        return dirs.SelectMany(d => Names.Select(n => Path.Combine(d, n))).FirstOrDefault(File.Exists);
    }

    // soffice --headless --convert-to pdf dans un dossier temporaire, avec un profil à lui (n'entre pas en conflit
    // avec un LibreOffice ouvert), borné dans le temps et arrêté par CancelContext.Token ; le PDF prend un nom libre dans dir.
    public static string ConvertToPdf(string src, string dir, string? customPath, Action<double>? progress)
    {
        if (!EngineState.OfficeEnabled) throw new InvalidOperationException(T(
            "LibreOffice a été retiré de Clémentine. Réactive-le dans Moteurs pour convertir les documents Word et OpenDocument en PDF.",
            "LibreOffice was removed from Clémentine. Enable it in Engines to convert Word and OpenDocument files to PDF."));
        string exe = FindAvailable(customPath) ?? throw new FileNotFoundException(T(
            "LibreOffice est introuvable. Installe-le ou indique ta copie dans Moteurs pour convertir les documents Word et OpenDocument en PDF.",
            "LibreOffice was not found. Install it or point to your copy in Engines to convert Word and OpenDocument files to PDF."));
        var ct = CancelContext.Token;
        string work = Path.Combine(Path.GetTempPath(), "CC_" + Guid.NewGuid().ToString("N"));
        string outDir = Path.Combine(work, "out"), profile = Path.Combine(work, "profile");
        Directory.CreateDirectory(outDir);
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            foreach (var a in new[] { "-env:UserInstallation=" + new Uri(profile).AbsoluteUri, "--headless", "--invisible",
                         "--nologo", "--norestore", "--nolockcheck", "--convert-to", "pdf", "--outdir", outDir, Path.GetFullPath(src) })
                psi.ArgumentList.Add(a);
            string last = "";
            using var p = new Process { StartInfo = psi };
            DataReceivedEventHandler keep = (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) last = e.Data.Trim(); };
            p.OutputDataReceived += keep;
            p.ErrorDataReceived += keep;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // soffice ne dit rien de son avancement : la barre avance avec le temps sans jamais finir avant lui.
            var clock = Stopwatch.StartNew();
            while (!p.WaitForExit(250))
            {
                if (ct.IsCancellationRequested || clock.Elapsed > Limit)
                {
                    try { p.Kill(entireProcessTree: true); } catch { }
                    ct.ThrowIfCancellationRequested();
                    throw new TimeoutException(T("LibreOffice n’a pas terminé la conversion à temps.",
                                                 "LibreOffice did not finish the conversion in time."));
                }
                double s = clock.Elapsed.TotalSeconds;
                progress?.Invoke(0.95 * s / (s + 10));
            }
            p.WaitForExit();
            // soffice peut finir sans erreur sans rien écrire : seul le PDF produit fait foi.
            string made = Directory.EnumerateFiles(outDir, "*.pdf").FirstOrDefault()
                ?? throw new InvalidOperationException(T("LibreOffice n’a pas pu convertir ce document.", "LibreOffice could not convert this document.")
                    + (last.Length > 0 ? " (" + last + ")" : ""));
            string dest = Converter.UniquePath(dir, Path.GetFileNameWithoutExtension(src), "pdf");
            File.Move(made, dest);
            progress?.Invoke(1);
            return dest;
        }
        finally { try { Directory.Delete(work, true); } catch { } }
    }
}
