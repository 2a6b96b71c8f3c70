/*
 * Builds the on-disk layout for cell storage. The database file sits at the root, and each cell id
 * gets its own folder containing working and usb-last subfolders; for example, root R and cell 7
 * give R/cells/7/working. IsUnderWorking tests whether a path lies inside a cell's working folder.
 */
using LadderEditor.Core.Config;

namespace LadderEditor.Core.Versioning;

public static class CellPaths
{
    public const string DatabaseFileName = "cells.db";
    public const string CellsFolderName = "cells";
    public const string WorkingFolderName = "working";
    public const string UsbLastFolderName = "usb-last";

    public static string DefaultRoot => AppInfo.DocumentsRoot();

    public static string LegacyRoot => AppInfo.LocalDataRoot();

    public static string DatabasePath(string root) => Path.Combine(root, DatabaseFileName);

    public static string CellDirectory(string root, int cellId) =>
        Path.Combine(root, CellsFolderName, cellId.ToString());

    public static string WorkingDirectory(string root, int cellId) =>
        Path.Combine(CellDirectory(root, cellId), WorkingFolderName);

    public static string UsbLastDirectory(string root, int cellId) =>
        Path.Combine(CellDirectory(root, cellId), UsbLastFolderName);

    public static bool IsUnderWorking(string root, int cellId, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var working = Path.GetFullPath(WorkingDirectory(root, cellId));
            var candidate = Path.GetFullPath(path);
            // Adding the separator stops a sibling such as "working2" from matching. The
            // comparison ignores case, and the working folder itself also counts.
            return candidate.StartsWith(working + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || candidate.Equals(working, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure to normalise either path, such as invalid characters, is reported as not
            // under the working folder.
            return false;
        }
    }
}
