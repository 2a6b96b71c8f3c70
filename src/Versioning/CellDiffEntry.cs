namespace LadderEditor.Core.Versioning;

/// <summary>
/// CellDiffEntry: 版差分の共通表現。
/// </summary>
public sealed record CellDiffEntry(
    CellFileKind FileKind,
    DiffChangeKind Change,
    string? Key,
    string? LeftText,
    string? RightText,
    string? Part = null,
    int? RungNo = null,
    string? Section = null,
    int? Slot = null,
    string? Addr = null);
