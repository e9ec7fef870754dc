/*
 * Finds the file system paths selected in the Explorer window whose handle is root, talking to the
 * Shell.Application COM object through dynamic calls. Get scans the shell's open windows, reads
 * each matching window's selection with ReadSelection, and for the desktop, which that scan does
 * not list, tries ReadDesktop and then DesktopByHover. When several windows match, NameUnderPoint
 * reads the UI Automation name of the item under the click point to choose one. Failures inside
 * these lookups are caught, so callers receive an empty list rather than an exception.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;

namespace NordeTra;

internal static class ExplorerSelection
{
    /// <summary>
    /// Class and option values passed to FindWindowSW in ReadDesktop to request the desktop window
    /// with its automation object.
    /// </summary>
    private const int SWC_DESKTOP = 8;
    private const int SWFO_NEEDDISPATCH = 1;

    /// <summary>
    /// Returns an empty list when nothing matches; root is compared with each shell window's HWND.
    /// </summary>
    public static List<string> Get(nint root, NativeMethods.POINT clickPoint)
    {
        // Each entry pairs paths with display names at the same indices, and only results holding
        // at least one path are added.
        var found = new List<(List<string> Paths, List<string> Names)>();

        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null)
                return new List<string>();
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic windows = shell.Windows();

            for (int i = 0; i < windows.Count; i++)
            {
                // A failure while reading one window skips only that window, not the rest of the
                // scan.
                try
                {
                    dynamic item = windows.Item(i);
                    if (item == null)
                        continue;

                    // Both handles are widened to 64 bits so the COM value and the nint compare
                    // equally.
                    long hwnd = Convert.ToInt64(item.HWND);
                    if (hwnd != root.ToInt64())
                        continue;

                    var result = ReadSelection((object)item.Document);
                    if (result.Paths.Count > 0)
                        found.Add(result);
                }
                catch
                {
                }
            }

            // The list of shell windows does not include the Desktop. Ask for it directly,
            // and fall back to matching the item under the click point.
            if (found.Count == 0 && IsDesktop(root))
            {
                var result = ReadDesktop((object)shell);
                if (result.Paths.Count == 0)
                    result = DesktopByHover(clickPoint);
                if (result.Paths.Count > 0)
                    found.Add(result);
            }
        }
        catch
        {
        }

        if (found.Count == 0)
            return new List<string>();
        // A single match is returned without the UI Automation lookup.
        if (found.Count == 1)
            return found[0].Paths;

        // More than one Explorer window matches. Keep the one that shows the item under the click point.
        string? hovered = NameUnderPoint(clickPoint);
        if (hovered != null)
        {
            foreach (var candidate in found)
            {
                // Compares with the full name and with the name minus its extension, so a hovered
                // "report" matches "report.txt".
                if (candidate.Names.Any(n =>
                        string.Equals(n, hovered, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Path.GetFileNameWithoutExtension(n), hovered, StringComparison.OrdinalIgnoreCase)))
                {
                    return candidate.Paths;
                }
            }
        }

        // With no hovered match, the first window in shell enumeration order wins.
        return found[0].Paths;
    }

    private static bool IsDesktop(nint root)
    {
        var cls = new StringBuilder(128);
        NativeMethods.GetClassName(root, cls, cls.Capacity);
        string name = cls.ToString();
        // The desktop is recognized only by these two window class names, compared
        // case-sensitively.
        return name == "Progman" || name == "WorkerW";
    }

    private static (List<string> Paths, List<string> Names) ReadSelection(dynamic? document)
    {
        var paths = new List<string>();
        var names = new List<string>();

        try
        {
            dynamic selectedItems = document.SelectedItems();
            for (int j = 0; j < selectedItems.Count; j++)
            {
                dynamic selected = selectedItems.Item(j);
                string path = selected.Path;
                // Items whose Path is blank or not an existing file or directory are skipped;
                // names are added alongside paths so their indices stay aligned.
                if (string.IsNullOrWhiteSpace(path))
                    continue;
                if (!File.Exists(path) && !Directory.Exists(path))
                    continue;

                paths.Add(path);
                names.Add((string)selected.Name);
            }
        }
        catch
        {
        }

        return (paths, names);
    }

    private static (List<string> Paths, List<string> Names) ReadDesktop(dynamic shell)
    {
        int hwnd = default;
        try
        {
            dynamic windows = shell.Windows();
            object location = 0;
            object? none = null;
            // Returns the desktop's shell window object, or null; the handle written to hwnd is
            // not used.
            dynamic? desktop = windows.FindWindowSW(ref location, ref none, SWC_DESKTOP, out hwnd, SWFO_NEEDDISPATCH);
            if (desktop != null)
                return ReadSelection((object)desktop.Document);
        }
        catch
        {
        }
        return (new List<string>(), new List<string>());
    }

    private static (List<string> Paths, List<string> Names) DesktopByHover(NativeMethods.POINT p)
    {
        var paths = new List<string>();
        var names = new List<string>();

        string? hovered = NameUnderPoint(p);
        if (hovered == null)
            return (paths, names);

        // Searches the user's desktop folder before the shared one and returns on the first name
        // match, so the result holds at most one path.
        foreach (string folder in new[]
        {
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.CommonDesktopDirectory,
        }.Select(Environment.GetFolderPath))
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    continue;

                foreach (string entry in Directory.EnumerateFileSystemEntries(folder))
                {
                    string name = Path.GetFileName(entry);
                    if (string.Equals(name, hovered, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Path.GetFileNameWithoutExtension(name), hovered, StringComparison.OrdinalIgnoreCase))
                    {
                        paths.Add(entry);
                        names.Add(name);
                        return (paths, names);
                    }
                }
            }
            catch
            {
            }
        }

        return (paths, names);
    }

    /// <summary>The accessible name of the list/tree item under the given screen point, if any.</summary>
    private static string? NameUnderPoint(NativeMethods.POINT p)
    {
        try
        {
            var element = AutomationElement.FromPoint(new System.Windows.Point(p.X, p.Y));
            // Climbs at most six control-view ancestors, so a point landing on an inner element
            // still reaches its list, data or tree item.
            for (int i = 0; i < 6 && element != null; i++)
            {
                var type = element.Current.ControlType;
                if (type == ControlType.ListItem || type == ControlType.DataItem || type == ControlType.TreeItem)
                {
                    string name = element.Current.Name;
                    if (!string.IsNullOrWhiteSpace(name))
                        return name;
                }
                element = TreeWalker.ControlViewWalker.GetParent(element);
            }
        }
        catch
        {
        }
        // Null means no named item was found within that range or automation threw.
        return null;
    }
}
