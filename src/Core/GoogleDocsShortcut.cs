using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace NordeTra;

// A Google Docs `.gdoc` file is not the document itself: it is a small JSON pointer of the form
// `{"url": "https://docs.google.com/..."}`, so it cannot be converted directly.
internal sealed class GoogleDocShortcutException : Exception
{
    public GoogleDocShortcutException(string message) : base(message) { }
}
internal static class GoogleDocsShortcut
{
    // Opens the address Google recorded — the user's own link, so this fetches nothing on the app's behalf.
    public static GoogleDocShortcutException OpenAndExplain(string path)
    {
        var url = ReadUrl(path);
        // A failed browser launch is ignored; the caller still gets the explanation either way.
        if (url != null) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }
        // This is returned, not thrown, so the caller decides whether to throw it.
        return new GoogleDocShortcutException(Lx.T("gdoc_export_first"));
    }

    private static string? ReadUrl(string path)
    {
        // Any I/O or JSON failure lands in the catch and yields null, the same as a missing or
        // rejected url.
        try
        {
            // Shortcuts are a few hundred bytes; anything large is not one and must not be parsed at all.
            if (new FileInfo(path).Length > 64 * 1024) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("url", out var value) || value.ValueKind != JsonValueKind.String) return null;
            if (!Uri.TryCreate(value.GetString(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
            var host = uri.Host.ToLowerInvariant();
            // The leading dot means only real subdomains match, not names that merely end in
            // "docs.google.com".
            return host is "docs.google.com" or "drive.google.com" || host.EndsWith(".docs.google.com", StringComparison.Ordinal)
                ? uri.AbsoluteUri : null;
        }
        catch { return null; }
    }
}
