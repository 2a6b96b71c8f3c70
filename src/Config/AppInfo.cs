namespace LadderEditor.Core.Config;

/// <summary>The program's per-user folders.</summary>
public static class AppInfo
{
    public const string FolderName = "LadderEditor";

    /// <summary>The program's folder in the per-user local application data folder, plus <paramref name="sub"/>.</summary>
    public static string LocalDataRoot(string? sub = null)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);
        return string.IsNullOrEmpty(sub) ? root : Path.Combine(root, sub);
    }

    /// <summary>The program's folder in the user's Documents folder.</summary>
    public static string DocumentsRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), FolderName);
}
