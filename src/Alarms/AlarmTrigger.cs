namespace LadderEditor.Core.Alarms;

using LadderEditor.Core.Models;

/// <summary>
/// One diagnostic-message trigger: a relay contact and the set of codes it fires.
/// </summary>
public sealed record AlarmTrigger(int Relay, bool Inverted, IReadOnlySet<int> Codes)
{
  /// <summary>True when the trigger fires exactly one code.</summary>
  public bool IsExclusive => Codes.Count == 1;

  /// <summary>
  /// With more than one code, the lowest is taken; Min() throws on an empty set.
  /// </summary>
  public int Code => Codes.Min();
}
