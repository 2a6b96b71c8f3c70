namespace LadderEditor.Core.Config;

/// <summary>
/// The program's per-user folders. They are not checked for existence, so the path stays the same
/// before the folder is first created.
/// </summary>
public static class AppInfo
{
    public const string FolderName = "LadderEditor";

    /// <summary>The program's folder in the per-user local application data folder, plus <paramref name="sub"/>.</summary>
    public static string LocalDataRoot(string? sub = null)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), FolderName);
        return string.IsNullOrEmpty(sub) ? root : Path.Combine(root, sub);
    }

    /// <summary>The program's folder in the user's Documents folder.</summary>
    public static string DocumentsRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), FolderName);
}
