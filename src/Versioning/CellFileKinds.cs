using System;
using System.IO;
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Versioning;

/// <summary>
/// Canonical token/enum mappings for <see cref="CellFileKind"/>.
/// </summary>
public static class CellFileKinds
{
    public static string Token(CellFileKind kind) => kind switch
    {
        CellFileKind.Nam    => "nam",
        CellFileKind.Ioname => "ioname",
        _                   => "cio",
    };

    /// <summary>
    /// Matching ignores case and surrounding whitespace; null, blank or unrecognised tokens map to
    /// Cio, mirroring the fallback arm of Token.
    /// </summary>
    public static CellFileKind Parse(string? token) => token?.Trim().ToLowerInvariant() switch
    {
        "nam"    => CellFileKind.Nam,
        "ioname" => CellFileKind.Ioname,
        _        => CellFileKind.Cio,
    };

    /// <summary>
    /// Classify a concrete source filename into a <see cref="CellFileKind"/>.
    /// <c>null</c> when the name matches none of the known sources.
    /// </summary>
    public static CellFileKind? FromFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        // Only the final path segment is compared, so directory names never affect the kind.
        var name = Path.GetFileName(fileName);
        if (name.Equals(LadderProjectFileNames.Cio, StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(name).Equals(".LST", StringComparison.OrdinalIgnoreCase))
        {
            return CellFileKind.Cio;
        }

        if (name.Equals(LadderProjectFileNames.Ioname, StringComparison.OrdinalIgnoreCase))
            return CellFileKind.Ioname;

        // Both .NAM and .tl files serialize as a NAM payload.
        if (Path.GetExtension(name).Equals(".NAM", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(name).Equals(".tl", StringComparison.OrdinalIgnoreCase))
        {
            return CellFileKind.Nam;
        }

        return null;
    }

    public static string ControllerToken(ControllerFamily family) => family switch
    {
        ControllerFamily.Dx100 => "DX100",
        ControllerFamily.Dx200 => "DX200",
        _                      => "YRC",
    };

    /// <summary>
    /// Pads to at least five digits: 12 becomes "#00012", while 123456 stays "#123456".
    /// </summary>
    public static string FormatRelay(int number) => "#" + number.ToString("D5");

    /// <summary>
    /// Inputs shorter than eight characters come back unchanged.
    /// </summary>
    public static string FormatSha8(string sha256) =>
        sha256.Length < 8 ? sha256 : sha256[..8];
}
