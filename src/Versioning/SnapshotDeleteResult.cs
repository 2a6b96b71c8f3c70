namespace LadderEditor.Core.Versioning;

/// <summary>
/// Outcome of deleting one snapshot: which snapshot was removed plus the rebalanced pointers.
/// </summary>
public sealed record SnapshotDeleteResult(
    int DeletedId,
    int? NextCompareId,
    int? LastPullId,
    int? LastSaveId,
    int? LastExportId);
