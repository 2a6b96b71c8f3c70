namespace LadderEditor.Core.Versioning;

/// <summary>
/// ON/IONAME スロットの射影 (Section, Slot, Addr, Name)。
/// </summary>
public sealed record IonameSlotProjection(string Section, int Slot, string Addr, string Name);
