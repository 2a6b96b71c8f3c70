using System.Collections.Generic;

namespace LadderEditor.Core.Versioning;

/// <summary>
/// Result of comparing two snapshots: the labels of both sides, the per-line semantic
/// entries and a unified text diff of the raw content.
/// </summary>
public sealed record CellDiffResult(
    string LeftLabel,
    string RightLabel,
    IReadOnlyList<CellDiffEntry> Semantic,
    string RawUnified);
