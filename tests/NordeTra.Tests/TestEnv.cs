using System.Diagnostics;
using Xunit;

// Les tests changent des réglages globaux (WheelConfig.Settings, FfmpegManager.CustomPath) : ils tournent l’un après l’autre.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordeTra.Tests;

// Dossiers temporaires, réglages de test et fichiers d’entrée faits par ffmpeg.
internal static class TestEnv
{
    // Un dossier neuf par appel.
    public static string Dir()
    {
        // Format "N" has no hyphens; the GUID makes each folder new.
        string d = Path.Combine(Path.GetTempPath(), "nt_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // Réglages de l’application avec un dossier de sortie temporaire, posés comme ceux du programme ;
    // FFmpeg et LibreOffice de Debian.
    public static AppSettings Settings()
    {
        var s = new AppSettings { OutputFolder = Dir(), LibreOfficePath = "/usr/bin/soffice" };
        // These globals are set on every call, hence tests run one after another.
        WheelConfig.Settings = s;
        FfmpegManager.CustomPath = "/usr/bin/ffmpeg";
        return s;
    }

    // Lance ffmpeg pour fabriquer une entrée de test (ex. lavfi testsrc, sine).
    public static string Ffmpeg(string dest, params string[] args)
    {
        var psi = new ProcessStartInfo("/usr/bin/ffmpeg") { RedirectStandardError = true };
        // -y overwrites the destination; -v error limits stderr to errors for the assert message.
        foreach (var a in new[] { "-v", "error", "-y" }.Concat(args).Append(dest)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is read before WaitForExit so a full pipe cannot block ffmpeg.
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return dest;
    }
}
