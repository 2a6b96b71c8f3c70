namespace LadderEditor.Core.Alarms;

/// <summary>
/// Two alarms whose SET conditions overlap, with the resulting code.
/// </summary>
public sealed record AlarmConflict(AlarmCondition A, AlarmCondition B, int ResultCode);
