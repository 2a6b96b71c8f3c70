/*
 * Compares two stored versions of a cell file and reports what changed, either as keyed entries or
 * as a line-based text diff. Semantic picks the projection type by file kind and loads each side
 * from the CellStore by the given key, with a null key treated as an empty side. It then passes
 * both lists to DiffCio, DiffNam or DiffIoname. Each of those indexes both sides by a key, walks
 * the sorted union of keys, and emits Added, Removed or Modified entries, skipping keys whose
 * content matches. Unified works on raw text and builds hunks from a position-by-position line
 * comparison.
 */
using System.Text;
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Versioning;

public static class CellDiff
{
    public static IReadOnlyList<CellDiffEntry> Semantic(
        CellFileKind kind,
        string? leftSha,
        string? rightSha,
        CellStore store)
    {
        switch (kind)
        {
            case CellFileKind.Cio:
            {
                var left = leftSha is null ? Array.Empty<CioRungProjection>() : store.CioRungs(leftSha);
                var right = rightSha is null ? Array.Empty<CioRungProjection>() : store.CioRungs(rightSha);
                return DiffCio(left, right);
            }
            case CellFileKind.Nam:
            {
                var left = leftSha is null ? Array.Empty<NamLabelProjection>() : store.NamLabels(leftSha);
                var right = rightSha is null ? Array.Empty<NamLabelProjection>() : store.NamLabels(rightSha);
                return DiffNam(left, right);
            }
            // Any kind other than Cio or Nam is diffed as Ioname slots.
            default:
            {
                var left = leftSha is null ? Array.Empty<IonameSlotProjection>() : store.IonameSlots(leftSha);
                var right = rightSha is null ? Array.Empty<IonameSlotProjection>() : store.IonameSlots(rightSha);
                return DiffIoname(left, right);
            }
        }
    }

    public static IReadOnlyList<CellDiffEntry> DiffCio(
        IReadOnlyList<CioRungProjection> left,
        IReadOnlyList<CioRungProjection> right)
    {
        var entries = new List<CellDiffEntry>();
        // ToDictionary throws on a repeated (Part, RungNo), so each side must list each rung once.
        var leftByKey = left.ToDictionary(r => (r.Part, r.RungNo));
        var rightByKey = right.ToDictionary(r => (r.Part, r.RungNo));

        // The sorted union gives a stable order. For example, left keys (A,2),(A,1) and right keys
        // (B,1),(A,1) are visited as (A,1),(A,2),(B,1).
        foreach (var key in leftByKey.Keys.Union(rightByKey.Keys).OrderBy(k => k.Part).ThenBy(k => k.RungNo))
        {
            leftByKey.TryGetValue(key, out var l);
            rightByKey.TryGetValue(key, out var r);

            if (l is null && r is not null)
            {
                entries.Add(new CellDiffEntry(
                    CellFileKind.Cio,
                    DiffChangeKind.Added,
                    $"{key.Part} {key.RungNo}",
                    LeftText: null,
                    RightText: r.Mnemonic,
                    Part: r.Part,
                    RungNo: r.RungNo));
                continue;
            }

            if (r is null && l is not null)
            {
                entries.Add(new CellDiffEntry(
                    CellFileKind.Cio,
                    DiffChangeKind.Removed,
                    $"{key.Part} {key.RungNo}",
                    LeftText: l.Mnemonic,
                    RightText: null,
                    Part: l.Part,
                    RungNo: l.RungNo));
                continue;
            }

            // Only Mnemonic is compared, so a rung with the same key and the same mnemonic
            // produces no entry even if its other fields differ.
            if (l is not null && r is not null && l.Mnemonic != r.Mnemonic)
            {
                entries.Add(new CellDiffEntry(
                    CellFileKind.Cio,
                    DiffChangeKind.Modified,
                    $"{key.Part} {key.RungNo}",
                    LeftText: l.Mnemonic,
                    RightText: r.Mnemonic,
                    Part: r.Part,
                    RungNo: r.RungNo));
            }
        }

        return entries;
    }

    public static IReadOnlyList<CellDiffEntry> DiffNam(
        IReadOnlyList<NamLabelProjection> left,
        IReadOnlyList<NamLabelProjection> right)
    {
        var entries = new List<CellDiffEntry>();
        // Addresses match case-insensitively, so "d100" and "D100" are the same label. Two
        // addresses on one side that differ only in case make ToDictionary throw.
        var leftByAddr = left.ToDictionary(r => r.Addr, StringComparer.OrdinalIgnoreCase);
        var rightByAddr = right.ToDictionary(r => r.Addr, StringComparer.OrdinalIgnoreCase);

        // Union keeps the left side's spelling when an address is on both sides, so entries carry
        // the left casing. OrderBy(a => a) sorts with the default culture-aware string comparer.
        foreach (var addr in leftByAddr.Keys.Union(rightByAddr.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(a => a))
        {
            leftByAddr.TryGetValue(addr, out var l);
            rightByAddr.TryGetValue(addr, out var r);

            if (l is null && r is not null)
            {
                entries.Add(new CellDiffEntry(
                    CellFileKind.Nam,
                    DiffChangeKind.Added,
                    addr,
                    LeftText: null,
                    RightText: FormatNam(r),
                    Addr: addr));
                continue;
            }

            if (r is null && l is not null)
            {
                entries.Add(new CellDiffEntry(
                    CellFileKind.Nam,
                    DiffChangeKind.Removed,
                    addr,
                    LeftText: FormatNam(l),
                    RightText: null,
                    Addr: addr));
                continue;
            }

            // SameNam compares the derived display text and comment rather than the raw fields.
            // For example, Short "" with Long "Pump" and Short null with Long "Pump" count as
            // equal.
            if (l is not null && r is not null && !SameNam(l, r))
            {
                entries.Add(new CellDiffEntry(
                    CellFileKind.Nam,
                    DiffChangeKind.Modified,
                    addr,
                    LeftText: FormatNam(l),
                    RightText: FormatNam(r),
                    Addr: addr));
            }
        }

        return entries;
    }

    public static IReadOnlyList<CellDiffEntry> DiffIoname(
        IReadOnlyList<IonameSlotProjection> left,
        IReadOnlyList<IonameSlotProjection> right)
    {
        var entries = new List<CellDiffEntry>();
        var leftByKey = left.ToDictionary(r => (r.Section, r.Slot));
        var rightByKey = right.ToDictionary(r => (r.Section, r.Slot));

        foreach (var key in leftByKey.Keys.Union(rightByKey.Keys).OrderBy(k => k.Section).ThenBy(k => k.Slot))
        {
            leftByKey.TryGetValue(key, out var l);
            rightByKey.TryGetValue(key, out var r);
            // A missing slot and a slot with an empty name are treated alike, so a slot that gains
            // a record but no name produces no entry.
            var leftName = l?.Name ?? "";
            var rightName = r?.Name ?? "";

            if (string.IsNullOrEmpty(leftName) && string.IsNullOrEmpty(rightName))
            {
                continue;
            }

            // Names are compared with ordinal, case-sensitive equality, unlike the
            // case-insensitive address matching in DiffNam.
            if (leftName == rightName)
            {
                continue;
            }

            // The right side's address is preferred, then the left's. When neither is set, the
            // address is computed from section and slot.
            var addr = r?.Addr ?? l?.Addr ?? FileProjections.SlotAddr(key.Section, key.Slot);

            if (string.IsNullOrEmpty(leftName))
            {
                entries.Add(new CellDiffEntry(
                    CellFileKind.Ioname,
                    DiffChangeKind.Added,
                    $"{key.Section} {key.Slot}",
                    LeftText: null,
                    RightText: rightName,
                    Addr: addr,
                    Section: key.Section,
                    Slot: key.Slot));
            }
            else if (string.IsNullOrEmpty(rightName))
            {
                entries.Add(new CellDiffEntry(
                    CellFileKind.Ioname,
                    DiffChangeKind.Removed,
                    $"{key.Section} {key.Slot}",
                    LeftText: leftName,
                    RightText: null,
                    Addr: addr,
                    Section: key.Section,
                    Slot: key.Slot));
            }
            else
            {
                entries.Add(new CellDiffEntry(
                    CellFileKind.Ioname,
                    DiffChangeKind.Modified,
                    $"{key.Section} {key.Slot}",
                    LeftText: leftName,
                    RightText: rightName,
                    Addr: addr,
                    Section: key.Section,
                    Slot: key.Slot));
            }
        }

        return entries;
    }

    /// <summary>
    /// Line i of the left text is compared only with line i of the right, without aligning lines.
    /// Inserting one line near the top therefore marks every later line as changed.
    /// </summary>
    public static string Unified(string leftLabel, string rightLabel, string? leftText, string? rightText)
    {
        var l = SplitLines(leftText);
        var r = SplitLines(rightText);
        var sb = new StringBuilder();
        sb.Append("--- ").Append(leftLabel).Append('\n');
        sb.Append("+++ ").Append(rightLabel).Append('\n');

        var max = Math.Max(l.Length, r.Length);
        int hunkStart = -1;
        var hunk = new StringBuilder();
        int hunkLeft = 0;
        int hunkRight = 0;
        int pendingContext = 0;

        // Writes the pending hunk with a "@@ -start,count +start,count @@" header and resets the
        // hunk state. A 0-based hunkStart of 1 prints as 2.
        void Flush()
        {
            if (hunkStart < 0)
            {
                return;
            }

            // Lines are paired by index, so both sides share the same start number and only the
            // counts can differ.
            sb.Append("@@ -").Append(hunkStart + 1).Append(',').Append(hunkLeft).Append(" +")
              .Append(hunkStart + 1).Append(',').Append(hunkRight).Append(" @@\n");
            sb.Append(hunk);
            hunk.Clear();
            hunkStart = -1;
            hunkLeft = 0;
            hunkRight = 0;
            pendingContext = 0;
        }

        for (int i = 0; i < max; i++)
        {
            string? left = i < l.Length ? l[i] : null;
            string? right = i < r.Length ? r[i] : null;

            // Equal lines are recorded only after a hunk has started, so hunks have trailing
            // context but no leading context.
            if (left == right)
            {
                if (hunkStart >= 0)
                {
                    hunk.Append(' ').Append(left).Append('\n');
                    hunkLeft++;
                    hunkRight++;
                    pendingContext++;
                    // The fourth consecutive equal line closes the hunk, and those four lines stay
                    // in it. For example, one change at index 1 followed by four equal lines
                    // flushes as "@@ -2,5 +2,5 @@".
                    if (pendingContext > 3)
                    {
                        Flush();
                    }
                }
                continue;
            }

            if (hunkStart < 0)
            {
                hunkStart = i;
            }

            // A change resets the count, so the context limit is measured from the most recent
            // changed line.
            pendingContext = 0;
            // Past the end of the shorter text its line is null. Only the other side's line is
            // emitted, and only that side's count grows.
            if (left is not null)
            {
                hunk.Append('-').Append(left).Append('\n');
                hunkLeft++;
            }

            if (right is not null)
            {
                hunk.Append('+').Append(right).Append('\n');
                hunkRight++;
            }
        }

        // Flushes a hunk that is still open when the last line is reached.
        Flush();
        return sb.ToString();
    }

    public static bool SameNam(NamLabelProjection left, NamLabelProjection right)
    {
        return NamDisplay(left) == NamDisplay(right) && NamComment(left) == NamComment(right);
    }

    /// <summary>
    /// Sets are equal when they hold the same number of addresses and every left address has a
    /// matching right label. Equal counts plus full containment imply the same key set.
    /// </summary>
    public static bool SameNamSet(
        IReadOnlyList<NamLabelProjection> left,
        IReadOnlyList<NamLabelProjection> right)
    {
        var l = left.ToDictionary(r => r.Addr, StringComparer.OrdinalIgnoreCase);
        var r = right.ToDictionary(r => r.Addr, StringComparer.OrdinalIgnoreCase);

        if (l.Count != r.Count)
        {
            return false;
        }

        foreach (var (addr, lv) in l)
        {
            if (!r.TryGetValue(addr, out var rv) || !SameNam(lv, rv))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Short is used unless it is blank; otherwise Long is used, and a missing Long gives "".
    /// </summary>
    private static string NamDisplay(NamLabelProjection label) =>
        !string.IsNullOrWhiteSpace(label.Short) ? label.Short! : label.Long ?? "";

    /// <summary>
    /// A whitespace-only Long counts as no comment, so it compares equal to a null or empty one.
    /// </summary>
    private static string NamComment(NamLabelProjection label)
    {
        if (string.IsNullOrWhiteSpace(label.Long))
        {
            return "";
        }

        return label.Long!;
    }

    /// <summary>
    /// Gives Long alone when Short is empty, otherwise "Short,Long". For example, Short "P1" with
    /// Long "Pump" gives "P1,Pump".
    /// </summary>
    private static string FormatNam(NamLabelProjection label) =>
        string.IsNullOrEmpty(label.Short) ? label.Long! : $"{label.Short},{label.Long}";

    /// <summary>
    /// CRLF and lone CR become LF before splitting, so "a\nb\n" yields "a", "b" and a final empty
    /// line, while null or empty text yields no lines.
    /// </summary>
    private static string[] SplitLines(string? text) =>
        string.IsNullOrEmpty(text) ? Array.Empty<string>() : text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
}
