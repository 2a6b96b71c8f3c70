/*
 * Records holding one snapshot's metadata, and a history card pairing a primary snapshot with its
 * files and badge strings.
 */
namespace LadderEditor.Core.Versioning;

public sealed record SnapshotRecord(
    int Id,
    int CellId,
    DateTimeOffset CreatedAt,
    string Trigger,
    int? ParentId,
    string Note,
    string Source,
    string? Labels = null);

public sealed record HistoryCard(
    SnapshotRecord Primary,
    IReadOnlyList<SnapshotFileRecord> Files,
    IReadOnlyList<string> Badges);
