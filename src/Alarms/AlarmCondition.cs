namespace LadderEditor.Core.Alarms;

using LadderEditor.Core.Models;

/// <summary>
/// One alarm's SET condition: the contacts that qualify it.
/// </summary>
public sealed class AlarmCondition
{
  /// <summary>The alarm's code. Used for error messages.</summary>
  public int Code { get; set; }

  /// <summary>The contacts that can trigger this alarm.</summary>
  public List<AlarmContact> Contacts { get; } = new();

  /// <summary>True if any of this alarm's contacts reads `relay`, in either polarity.</summary>
  public bool Contains(int relay) => Contacts.Any(c => c.Relay == relay);
}
