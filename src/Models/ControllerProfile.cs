namespace LadderEditor.Core.Models;

/// <summary>
/// What differs between controller families: the CIO file's first line, the display name, the
/// template library file and the folder the family's templates are installed in.
/// </summary>
public sealed class ControllerProfile
{
    private ControllerProfile(ControllerFamily family, string marker, string displayName, bool writesCioap)
    {
        Family = family;
        Marker = marker;
        DisplayName = displayName;
        WritesCioap = writesCioap;
    }

    public static ControllerProfile Dx100 { get; } = new(ControllerFamily.Dx100, "/CIOPRG DX100", "DX100", false);
    public static ControllerProfile Dx200 { get; } = new(ControllerFamily.Dx200, "/CIOPRG1750VR", "DX200", true);
    public static ControllerProfile Yrc1000 { get; } = new(ControllerFamily.Yrc1000, "/CIOPRG YRC1000", "YRC1000", true);

    public static IReadOnlyList<ControllerProfile> All { get; } = [Dx100, Dx200, Yrc1000];

    public ControllerFamily Family { get; }

    /// <summary>First line of the family's CIO file.</summary>
    public string Marker { get; }

    public string DisplayName { get; }

    /// <summary>True when the family's CIO header always carries a //CIOAP line.</summary>
    public bool WritesCioap { get; }

    public string LibraryFileName => $"{Family}.ledb";

    /// <summary>Under the Program Files (x86) folder, read on each call from the environment.</summary>
    public string InstallFolder => Path.Combine(
        Environment.GetEnvironmentVariable("ProgramFiles(x86)")
            ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        "LadderEditor", DisplayName);

    public string TemplateFolder => Path.Combine(InstallFolder, "Template");

    public static ControllerProfile Of(ControllerFamily family) => All.First(p => p.Family == family);

    /// <summary>The profile whose marker matches, ignoring case and outer space; Dx200 otherwise.</summary>
    public static ControllerProfile FromMarker(string? marker) =>
        All.FirstOrDefault(p => p.Marker.Equals(marker?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Dx200;
}
