using LadderEditor.Core.Models;

namespace LadderEditor.Core.Parsing;

/// <summary>What happened to one listing line, for the diff highlighting.</summary>
public enum ListingChange { Unchanged, Added, Removed }

/// <summary>
/// One line of the exported listing. Unlike <see cref="ListingLine"/> (which
/// only knows about the current program), this also covers lines that were
/// <b>deleted</b> since the last save — so the diff stays complete.
///
/// A removed line carries the rung + instruction it came from; it is anchored
/// right after the rung that preceded it (every line of a deleted rung
/// additionally flags <see cref="RungDeleted"/>).
/// </summary>
public sealed record ListingEntry(
    string Text,
    ListingChange Change,
    Rung Rung,
    int InstructionIndex,
    int? FileLine,          // null for removed lines — they don't exist in the file
    bool IsRungStart,       // first line of its rung (of the saved or the current one)
    bool RungDeleted,       // true on every line of a whole deleted rung
    string RungLabel);      // CIO label of the rung, e.g. "U022" or "S003"

/// <summary>
/// Builds the numbered listing of a .cio file and the diff against the last saved rungs; file line
/// numbers here must follow the same layout CioWriter produces.
/// </summary>
public static class CioListing
{
    /// <summary>CIO-style 1-based, 3-digit label of a rung within its part — "U022".</summary>
    public static string Label(LadderPart part, int index) => $"{(part == LadderPart.System ? "S" : "U")}{index + 1:000}";

    /// <summary>
    /// The baseline maps rung Id to the rung as saved; a rung is matched by Id alone, so a moved
    /// rung compares against its own saved instructions wherever it now sits.
    /// </summary>
    public static IReadOnlyList<ListingEntry> Diff(CioProgram program, LadderPart part, IReadOnlyDictionary<Guid, Rung> baseline)
    {
        var rungs = program.RungsOf(part);
        var currentIds = rungs.Select(r => r.Id).ToHashSet();
        var result = new List<ListingEntry>();

        // Rungs that no longer exist — by original index order so they slot in
        // roughly where they used to be.
        var deleted = baseline.Values.Where(r => r.Part == part && !currentIds.Contains(r.Id)).OrderBy(r => r.Index).ToList();
        // Cursor into the sorted deleted list; it only moves forward, so each deleted rung is
        // emitted exactly once.
        int nextDeleted = 0;

        // File line of the next line that exists in the current program;
        // removed lines get no file line.
        int currentFileLine = FirstInstructionLine(program, part);

        // Emits deleted rungs whose saved index is below the given one, so a deleted rung lands
        // before the first surviving rung that used to follow it.
        void EmitDeletedBefore(int originalIndex)
        {
            // Emit every deleted rung that used to come before this position.
            while (nextDeleted < deleted.Count && deleted[nextDeleted].Index < originalIndex)
            {
                var r = deleted[nextDeleted++];
                for (int i = 0; i < r.Instructions.Count; i++)
                    result.Add(new ListingEntry(r.Instructions[i].ToMnemonic(), ListingChange.Removed, r, i, null,
                        IsRungStart: i == 0, RungDeleted: true, Label(part, r.Index)));
            }
        }

        foreach (var rung in rungs)
        {
            baseline.TryGetValue(rung.Id, out var old);
            // New rungs have no saved index and never flush deleted rungs; those wait for the next
            // surviving rung or the final flush.
            if (old != null) EmitDeletedBefore(old.Index);
            var label = Label(part, rung.Index);

            var newLines = rung.Instructions.Select(i => i.ToMnemonic()).ToList();
            var oldLines = old == null ? null : old.Instructions.Select(i => i.ToMnemonic()).ToList();

            if (oldLines == null)
            {
                // A whole new rung — every line added.
                for (int i = 0; i < newLines.Count; i++)
                    result.Add(new ListingEntry(newLines[i], ListingChange.Added, rung, i, currentFileLine++, IsRungStart: i == 0, RungDeleted: false, label));
                continue;
            }

            // Identical mnemonic text counts as unchanged even if operand objects differ, since
            // comparison is on the rendered lines.
            if (oldLines.SequenceEqual(newLines))
            {
                for (int i = 0; i < newLines.Count; i++)
                    result.Add(new ListingEntry(newLines[i], ListingChange.Unchanged, rung, i, currentFileLine++, IsRungStart: i == 0, RungDeleted: false, label));
                continue;
            }

            // The rung itself changed — align the two sides line by line.
            bool first = true;
            foreach (var (change, idx) in LineDiff(oldLines, newLines))
            {
                if (change == ListingChange.Removed)
                {
                    // A removed line points at the nearest existing instruction; with an emptied
                    // rung newLines.Count - 1 is -1, so the index can be negative.
                    result.Add(new ListingEntry(oldLines[idx], ListingChange.Removed, rung, Math.Min(idx, newLines.Count - 1), null, IsRungStart: first, RungDeleted: false, label));
                }
                else
                {
                    // Only lines that exist in the file advance the file line counter; removed
                    // lines take null.
                    result.Add(new ListingEntry(newLines[idx], change, rung, idx, currentFileLine++, IsRungStart: first, RungDeleted: false, label));
                }
                first = false;
            }
        }

        // Flushes every deleted rung that came after the last surviving one, or all of them if
        // none survive.
        EmitDeletedBefore(int.MaxValue);
        return result;
    }

    /// <summary>
    /// Line-level diff of one rung via longest-common-subsequence. Yields, in
    /// order, how the <i>new</i> rung's lines and the old rung's lines line up:
    /// a matching instruction appears once as <c>Unchanged</c>, and an edited
    /// instruction appears as a <c>Removed</c>/<c>Added</c> pair.
    /// A changed instruction is removed *before* its replacement is added, so
    /// the pair reads as an edit rather than "stuff was thrown away".
    /// </summary>
    public static IEnumerable<(ListingChange Change, int Index)> LineDiff(IReadOnlyList<string> before, IReadOnlyList<string> after)
    {
        // lcs[i, j] holds the longest common run length of before[i..] and after[j..]; the extra
        // row and column stay zero as the base case.
        int n = before.Count, m = after.Count;
        var lcs = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
        for (int j = m - 1; j >= 0; j--)
            lcs[i, j] = before[i] == after[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        int bi = 0, ai = 0;
        while (bi < n || ai < m)
        {
            // Equal lines are matched greedily, which the suffix table makes consistent with an
            // optimal alignment.
            if (bi < n && ai < m && before[bi] == after[ai])
            {
                yield return (ListingChange.Unchanged, ai);
                bi++; ai++;
            }
            else if (ai >= m || (bi < n && lcs[bi + 1, ai] >= lcs[bi, ai + 1]))
            {
                yield return (ListingChange.Removed, bi++);
            }
            else
            {
                yield return (ListingChange.Added, ai++);
            }
        }
    }

    /// <summary>Number of lines the file header occupies, before "PART 1".</summary>
    public static int HeaderLineCount(CioProgram program)
    {
        // Must count exactly the lines CioWriter writes before "PART 1", or every listed file line
        // shifts.
        var profile = ControllerProfile.FromMarker(program.Marker);
        int n = 3;                                          // marker + NAME + ATTR
        // Same condition as the writer uses to emit the //CIOAP line.
        if (profile.WritesCioap || !string.IsNullOrWhiteSpace(program.Cioap)) n++;
        n += 1 + program.MemoryMap.Length + 1;              // //$M + map rows + //KEY
        return n;
    }

    /// <summary>1-based file line of the first instruction of a part.</summary>
    public static int FirstInstructionLine(CioProgram program, LadderPart part)
    {
        // Skips the "PART 1" line; system instructions start on the line after it.
        int line = HeaderLineCount(program) + 1;            // "PART 1" marker
        if (part == LadderPart.System) return line + 1;

        // Instruction lines of the system part, then the "PART 2" line and the first user line;
        // for example a 10-line header and 5 system instructions put the first user instruction on
        // line 18.
        line += program.SystemRungs.Sum(r => r.Instructions.Count);
        return line + 1 + 1;
    }

    /// <summary>Every line written for one part, in order, with its origin.</summary>
    public static IReadOnlyList<ListingLine> Lines(CioProgram program, LadderPart part)
    {
        var result = new List<ListingLine>();
        int line = FirstInstructionLine(program, part);

        foreach (var rung in program.RungsOf(part))
            for (int i = 0; i < rung.Instructions.Count; i++)
                result.Add(new ListingLine(line++, rung, i, rung.Instructions[i].ToMnemonic()));

        return result;
    }
}
