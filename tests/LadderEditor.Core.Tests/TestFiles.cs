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

    /// <summary>
    /// Points Program Files (x86), the per-user data folder and the home folder at new folders
    /// under <see cref="Root"/> until disposed.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        private static readonly string[] Names = ["ProgramFiles(x86)", "XDG_DATA_HOME", "HOME"];
        private readonly string?[] _saved = Names.Select(Environment.GetEnvironmentVariable).ToArray();

        public Machine()
        {
            Root = NewFolder();
            foreach (var name in Names)
                Environment.SetEnvironmentVariable(name, Path.Combine(Root, name));
        }

        public string Root { get; }

        public void Dispose()
        {
            for (var i = 0; i < Names.Length; i++)
                Environment.SetEnvironmentVariable(Names[i], _saved[i]);
        }
    }

    public static string Write(string folder, string name, string text, Encoding? encoding = null)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, (encoding ?? new UTF8Encoding(false)).GetBytes(text));
        return path;
    }
}
