using Microsoft.Win32;
using System;
using System.IO;

namespace NordeTra;

/// <summary>Efface le fichier et la valeur de registre laissés par les anciennes versions.</summary>
internal static class LegacyCleanup
{
    public static void Run()
    {
        try
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NordeTra", "license.dat");
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
        // Own try, so a failed file delete never skips the registry cleanup.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\NordeTra", true);
            // The key is null when absent; false tolerates a missing value.
            key?.DeleteValue("i", false);
        }
        catch { }
    }
}
