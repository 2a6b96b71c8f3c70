using System.Collections.Generic;
using System.Linq;
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Alarms;

/// <summary>
/// Result of an alarm edit: the request rung that was touched and how many
/// rungs were created and removed.
/// </summary>
/// <param name="RequestRung">The request rung the edit applies to.</param>
/// <param name="RungsCreated">Number of rungs created by the edit.</param>
/// <param name="RungsRemoved">Number of rungs removed by the edit.</param>
public sealed record AlarmEdit(Rung RequestRung, int RungsCreated, int RungsRemoved);

/// <summary>
/// How one section of an I/O alarm table is used by the program.
/// </summary>
public sealed class SectionUsage
{
    public required IoTableKind Kind { get; init; }

    public required IoSection Section { get; init; }

    /// <summary>
    /// Computed on each read from Kind and Section, never stored.
    /// </summary>
    public int RequestRelay => IoAlarmTable.RequestRelay(Kind, Section);

    public int CodeBaseRelay => IoAlarmTable.CodeBaseRelay(Kind, Section);

    public bool IsCanonical { get; set; }

    /// <summary>
    /// Only non-exclusive triggers are listed, as their relay numbers; a relay may repeat if
    /// several such triggers share it.
    /// </summary>
    public IEnumerable<int> Qualifiers => Triggers.Where(t => !t.IsExclusive).Select(t => t.Relay);

    public AlarmPriority? Priority { get; set; }

    public int PairsChecked { get; set; }

    /// <summary>
    /// A section counts as used if it has any request rung or any non-null bit rung; BitRungs
    /// starts with all six slots null.
    /// </summary>
    public bool IsUsed => RequestRungs.Count > 0 || BitRungs.Any(r => r != null);

    public IEnumerable<AlarmCondition> ConditionsFor(int code) => Conditions.Where(c => c.Code == code);

    public IEnumerable<AlarmTrigger> TriggersFor(int code) => Triggers.Where(t => t.Codes.Contains(code));

    /// <summary>
    /// A code used by both a condition and a trigger, or by several triggers, appears only once.
    /// </summary>
    public IEnumerable<int> CodesInUse =>
        Conditions.Select(c => c.Code).Concat(Triggers.SelectMany(t => t.Codes)).Distinct();

    /// <summary>
    /// Empty when there are no conflicts and nothing was checked, provided at most one code is in
    /// use or the section is canonical; conflicts always take precedence over the priority message.
    /// </summary>
    public string SimultaneousSummary
    {
        get
        {
            if (Conflicts.Count > 0)
            {
                return $"{Conflicts.Count} pair{(Conflicts.Count == 1 ? "" : "s")} of alarms would show an undefined number when true together.";
            }

            if (PairsChecked == 0)
            {
                // With a single code (or none), simultaneous alarms cannot disagree, so the
                // missing evaluation is not reported.
                return CodesInUse.Count() <= 1 || IsCanonical
                    ? ""
                    : "Simultaneous alarms could not be evaluated (hand-written logic).";
            }

            return Priority switch
            {
                AlarmPriority.LowestNumberWins => "Simultaneous alarms: the lowest number wins.",
                AlarmPriority.HighestNumberWins => "Simultaneous alarms: the highest number wins.",
                _ => "Simultaneous alarms resolve, but not by a single number-order rule."
            };
        }
    }

    public List<Rung> RequestRungs { get; } = new List<Rung>();

    public Rung[] BitRungs { get; } = new Rung[6];

    public List<AlarmCondition> Conditions { get; } = new List<AlarmCondition>();

    public List<AlarmTrigger> Triggers { get; } = new List<AlarmTrigger>();

    public List<string> Notes { get; } = new List<string>();

    public List<AlarmConflict> Conflicts { get; } = new List<AlarmConflict>();
}
