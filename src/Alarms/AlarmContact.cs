namespace LadderEditor.Core.Alarms;

using LadderEditor.Core.Models;

/// <summary>
/// One condition an alarm rung tests: a relay, and whether the contact is normally closed.
///
/// `Inverted` comes straight off the rung - `STR` or `STR~`.
/// </summary>
public readonly record struct AlarmContact(int Relay, bool Inverted)
{
  /// <summary>The relay state that makes this contact conduct.</summary>
  public bool ActiveState => !Inverted;

  /// <summary>
  /// A normally closed contact is shown with a leading slash, e.g. "/" followed by the relay's
  /// display text.
  /// </summary>
  public string Display => (Inverted ? "/" : "") + Operand.Relay(Relay).Display;
}
