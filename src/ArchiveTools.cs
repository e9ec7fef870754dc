/*
 * Produces ZIP archives: a folder is compressed straight into one, while a RAR is first extracted
 * into a temporary folder and that folder is zipped. Both methods build the archive under a random
 * temporary name and then move it to a unique path in the output folder. Their finally blocks
 * remove whatever temporary file or folder is left.
 */
using System.IO.Compression;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;

namespace NordeTra;

// Archives : dossier → ZIP via System.IO.Compression ; RAR → ZIP via SharpCompress (extraction dans un dossier temporaire).
internal static class ArchiveTools {
    /// <summary>
    /// A GUID keeps each temporary name distinct across concurrent calls.
    /// </summary>
    static string Tmp(string ext) => Path.Combine(Path.GetTempPath(), "CC_" + Guid.NewGuid().ToString("N") + "." + ext);

    public static string FolderTo(string folder, string fmt, string output, string name) {
        // Trimming the trailing separator lets the archive's top entry take the folder's own name,
        // e.g. "C:\a\b\" gives "b".
        string full = Path.GetFullPath(Path.TrimEndingDirectorySeparator(folder));
        string tmp = Tmp("zip");
        try {
            ZipFile.CreateFromDirectory(full, tmp, CompressionLevel.Optimal, true);
            string dest = Converter.UniquePath(output, name, "zip");
            // After a successful move, the delete in finally finds nothing; after a failure, it
            // removes the partial archive.
            File.Move(tmp, dest);
            return dest;
        } finally { try { File.Delete(tmp); } catch { } }
    }

    // RAR → ZIP.
    public static string RarToZip(string src, string output, string name) {
        string tmpdir = Path.Combine(Path.GetTempPath(), "CC_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmpdir);
        string tmpzip = Tmp("zip");
        try {
            // Full paths keep the RAR's inner folders, and overwrite lets duplicate entry names
            // replace each other.
            using (var rar = RarArchive.OpenArchive(src))
                rar.WriteToDirectory(tmpdir, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
            // Entries sit at the ZIP root, without the temporary folder's name.
            ZipFile.CreateFromDirectory(tmpdir, tmpzip, CompressionLevel.Optimal, false);
            string dest = Converter.UniquePath(output, name, "zip");
            File.Move(tmpzip, dest);
            return dest;
        } finally { try { Directory.Delete(tmpdir, true); } catch { } try { File.Delete(tmpzip); } catch { } }
    }
}
