/*
 * Captures clones of every rung so later state can be compared against them. Each rung is
 * classified as added, unchanged or modified, and the module can report whether the system rungs
 * changed. Rungs are matched by Id, not by list position. Capture writes new Ids into rungs whose
 * Id is Guid.Empty, so it mutates the program.
 */
namespace LadderEditor.Core.Models;

/// <summary>
/// Snapshot of logic rungs at load time, keyed by stable <see cref="Rung.Id"/> (not list position).
/// </summary>
public static class RungBaseline
{
    public static Dictionary<Guid, Rung> Capture(CioProgram program)
    {
        var baseline = new Dictionary<Guid, Rung>();
        foreach (var rung in program.AllRungs)
        {
            if (rung.Id == Guid.Empty)
            {
                // Without this step, every rung with an empty Id would share one dictionary key.
                rung.Id = Guid.NewGuid();
            }

            baseline[rung.Id] = rung.Clone();
        }

        return baseline;
    }

    /// <summary>Classifies a logic rung against the baseline.</summary>
    public static RungEditState State(Rung rung, IReadOnlyDictionary<Guid, Rung> baseline)
    {
        // Deleted rungs never reach this method, so it reports only Added, Unchanged or Modified.
        if (!baseline.TryGetValue(rung.Id, out var before))
        {
            return RungEditState.Added;
        }

        return before.Equals(rung) ? RungEditState.Unchanged : RungEditState.Modified;
    }

    public static bool SystemChanged(CioProgram program, IReadOnlyDictionary<Guid, Rung> baseline)
    {
        var current = program.SystemRungs;
        var originalIds = baseline.Where(p => p.Value.Part == LadderPart.System).Select(p => p.Key).ToHashSet();

        // A different count means system rungs were added or removed.
        if (current.Count != originalIds.Count)
        {
            return true;
        }

        foreach (var rung in current)
        {
            if (State(rung, baseline) != RungEditState.Unchanged)
            {
                return true;
            }
        }

        // With equal counts and every rung unchanged, this still catches a system rung whose
        // baseline copy was in another part.
        if (current.Any(rung => !originalIds.Contains(rung.Id))
            || originalIds.Any(id => current.All(rung => rung.Id != id)))
        {
            return true;
        }

        return false;
    }
}
