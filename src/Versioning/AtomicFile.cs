/*
 * Writes files by staging the bytes in a sibling ".tmp" file and then swapping that file onto the
 * target; Copy reuses the same path for a read-then-write copy. WriteAllBytes creates the parent
 * folder, writes the temp file and hands it to ReplaceTemp, which replaces an existing target or
 * moves the temp into place.
 */
namespace LadderEditor.Core.Versioning;

public static class AtomicFile
{
    public static string TempPathFor(string path)
    {
        return path + ".tmp";
    }

    // Write to `path + ".tmp"` then Replace onto `path` so a process crash
    // mid-write cannot leave `path` truncated or zero bytes.
    public static void WriteAllBytes(string path, byte[] bytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(bytes);

        string? directory = Path.GetDirectoryName(path);
        // A bare file name has an empty directory part, so no folder is created and the file is
        // written relative to the current directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string tempPath = TempPathFor(path);
        File.WriteAllBytes(tempPath, bytes);
        ReplaceTemp(tempPath, path);
    }

    public static void Copy(string source, string destination)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);

        // The whole source is read into memory first, so the destination gets the same
        // temp-then-replace write as any other file.
        WriteAllBytes(destination, File.ReadAllBytes(source));
    }

    public static void ReplaceTemp(string tempPath, string destination)
    {
        // File.Replace needs an existing destination, so a first-time write falls through to
        // File.Move.
        if (File.Exists(destination))
        {
            File.Replace(tempPath, destination, destinationBackupFileName: null);
            return;
        }

        File.Move(tempPath, destination);
    }
}
