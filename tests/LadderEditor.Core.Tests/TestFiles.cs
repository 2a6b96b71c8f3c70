using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LadderEditor.Core.Tests;

/// <summary>Test inputs: the sample program shipped in data/ and throwaway folders.</summary>
internal static class TestFiles
{
    public static string SamplePath => Path.Combine(AppContext.BaseDirectory, "data", "sample.cio");

    public static string SampleText => File.ReadAllText(SamplePath);

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ladder-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Write(string folder, string name, string text, Encoding? encoding = null)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, (encoding ?? new UTF8Encoding(false)).GetBytes(text));
        return path;
    }
}
