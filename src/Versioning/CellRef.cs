namespace LadderEditor.Core.Versioning;

/// <summary>
/// Points at the content the caller wants to look at: the working copy, the last pull,
/// save or export, or an explicit snapshot id.
/// </summary>
public readonly record struct CellRef(CellRefKind Kind, int? SnapshotId = null)
{
    public static CellRef Working { get; } = new(CellRefKind.Working);

    public static CellRef LastPull { get; } = new(CellRefKind.LastPull);

    public static CellRef LastSave { get; } = new(CellRefKind.LastSave);

    public static CellRef LastExport { get; } = new(CellRefKind.LastExport);

    /// <summary>
    /// Only this kind carries an id; the shared Working, LastPull, LastSave and LastExport
    /// instances leave SnapshotId null.
    /// </summary>
    public static CellRef Snapshot(int id) => new(CellRefKind.Snapshot, id);
}
