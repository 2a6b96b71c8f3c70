namespace LadderEditor.Core.Versioning;

/// <summary>
/// One difference between two versions of a cell file, in the same form for all three kinds.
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
