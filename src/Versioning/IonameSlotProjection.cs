namespace LadderEditor.Core.Versioning;

/// <summary>
/// One IONAME.DAT slot as stored for comparison (Section, Slot, Addr, Name).
/// </summary>
public sealed record IonameSlotProjection(string Section, int Slot, string Addr, string Name);
