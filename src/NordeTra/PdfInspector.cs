using System.Text;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;

namespace NordeTra;

// Message clair quand un PDF ne s’ouvre pas (fusion, compression) : on regarde le fichier lui-même,
// puis l’erreur reçue (PdfPig ou le lecteur PDF de Windows).
internal static class PdfInspector
{
    const int Window = 32 * 1024; // début et fin du fichier examinés
    const int SharingViolation = unchecked((int)0x80070020), LockViolation = unchecked((int)0x80070021);
    const int WrongPassword = unchecked((int)0x8007052B);

    public static string Explain(string file, Exception error)
    {
        if (error is FileNotFoundException or DirectoryNotFoundException || !File.Exists(file)) return Lx.T("pdfi_missing");
        if (error is UnauthorizedAccessException) return Lx.T("pdfi_denied");
        if (error is IOException || error.HResult is SharingViolation or LockViolation) return Lx.T("pdfi_locked");

        byte[] head, tail;
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            head = Read(fs, 0);
            tail = Read(fs, Math.Max(0, fs.Length - Window));
        }
        catch (UnauthorizedAccessException) { return Lx.T("pdfi_denied"); }
        catch (IOException) { return Lx.T("pdfi_locked"); }

        // L’en-tête %PDF- doit se trouver dans les 1024 premiers octets.
        int header = Find(head, "%PDF-");
        if (header < 0 || header > 1024) return Lx.T("pdfi_header");
        // Chiffré : /Encrypt dans le trailer (en fin de fichier, ou au début d’un PDF linéarisé), ou l’erreur le dit.
        string message = error.Message.ToLowerInvariant();
        if (error is PdfDocumentEncryptedException || error.HResult == WrongPassword
            || Find(tail, "/Encrypt") >= 0 || Find(head, "/Encrypt") >= 0
            || message.Contains("password") || message.Contains("mot de passe") || message.Contains("encrypt") || message.Contains("chiffr"))
            return Lx.T("pdfi_password");
        // Structure illisible, ou fichier tronqué (pas de %%EOF final).
        if (error is PdfDocumentFormatException or FormatException or InvalidDataException || Find(tail, "%%EOF") < 0)
            return Lx.T("pdfi_corrupt");
        return Lx.T("pdfi_unsupported");
    }

    static byte[] Read(FileStream fs, long from)
    {
        fs.Position = from;
        var buffer = new byte[Window];
        int n = fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        return buffer[..n];
    }

    static int Find(byte[] data, string text) => data.AsSpan().IndexOf(Encoding.ASCII.GetBytes(text));
}
