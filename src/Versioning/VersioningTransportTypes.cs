/*
 * Immutable positional records that carry snapshot file metadata, working file bytes and
 * projections of rungs and labels between versioning code.
 */
namespace LadderEditor.Core.Versioning
{
    public sealed record SnapshotFileRecord(
        int SnapshotId,
        CellFileKind Kind,
        string Filename,
        string Sha256,
        int? RungCount,
        int? NamedCount);

    /// <summary>
    /// Record equality compares Bytes by array reference, not by content.
    /// </summary>
    public sealed record WorkingFileBytes(CellFileKind Kind, string Filename, byte[] Bytes);

    public sealed record CioRungProjection(string Part, int RungNo, string Mnemonic);

    public sealed record NamLabelProjection(string Addr, string Short, string Long);
}
