using System.Collections.Generic;

namespace LadderEditor.Core.Versioning;

/// <summary>
/// Outcome of writing a snapshot: the snapshot row, its file rows and, when set,
/// the id of the previous last-pull snapshot.
/// </summary>
public sealed record SnapshotWriteResult(
    SnapshotRecord Snapshot,
    IReadOnlyList<SnapshotFileRecord> Files,
    int? PreviousLastPullId = null);
