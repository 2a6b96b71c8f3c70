using System.Text.RegularExpressions;

namespace LadderEditor.Core.Models;

/// <summary>
/// Copies relay labels between relays that the ladder links: the <c>GSTR</c>/<c>GOUT</c>
/// pair of a rung (8 bits), <c>BMOV</c> blocks, and relays named after a job number
/// (<c>IN047</c>/<c>OT001</c>). A label is only copied onto a relay that has none.
/// </summary>
public static class IoNameMirror
{
    /// <summary>Matches the job-number forms <c>IN047</c>/<c>OT001</c>, bare or in parentheses.</summary>
    private static readonly Regex InOt = new(
        @"^(IN|OT)0*([0-9]{1,4})$|\((IN|OT)0*([0-9]{1,4})\)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Returns how many relays received a copied label. Each rung contributes at most one GSTR/GOUT
    /// pair and one BMOV.
    /// </summary>
    public static int Apply(CioProgram program)
    {
        var fixedNames = 0;
        foreach (var rung in program.AllRungs)
        {
            var source = First(rung, Opcode.Gstr);
            var destination = First(rung, Opcode.Gout);
            // Only relay operands are linked. A register or constant operand on either side means
            // the rung is skipped.
            if (source is { Kind: OperandKind.Relay } && destination is { Kind: OperandKind.Relay })
            {
                fixedNames += CopyBand(program.Names, source.Value, destination.Value, 8);
            }

            var block = rung.Instructions.FirstOrDefault(i => i.Opcode == Opcode.Bmov);
            if (block?.Operands is { Count: >= 3 }
                && block.Operands[0].Kind == OperandKind.Relay
                && block.Operands[2].Kind == OperandKind.Relay
                && block.Operands[1].Kind == OperandKind.Constant)
            {
                // The constant word count is clamped to 0–4096. A negative count then copies
                // nothing, and a huge one cannot run the loop away.
                var count = Math.Clamp(block.Operands[1].Value, 0, 4096);
                fixedNames += CopyBand(program.Names, block.Operands[0].Value, block.Operands[2].Value, count);
            }
        }

        fixedNames += CopyJobNumbers(program.Names);
        return fixedNames;
    }

    private static Operand? First(Rung rung, Opcode opcode)
        => rung.Instructions.FirstOrDefault(i => i.Opcode == opcode)?.Primary;

    private static int CopyBand(NameTable names, int left, int right, int count)
    {
        var fixedNames = 0;
        for (var offset = 0; offset < count; offset++)
        {
            // The copy runs in both directions, so whichever side is named fills the other. Per
            // offset it copies at most once, because after the first copy both sides have text.
            fixedNames += CopyOne(names, left + offset, right + offset);
            fixedNames += CopyOne(names, right + offset, left + offset);
        }

        return fixedNames;
    }

    internal static bool TryJobNumber(string display, out string kind, out int index)
    {
        kind = "";
        index = 0;
        // The input is trimmed first. The bare form must be the whole string, while the
        // parenthesised form only has to end the string.
        var match = InOt.Match(display.Trim());
        if (!match.Success)
        {
            return false;
        }
        kind = (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[3].Value).ToUpperInvariant();
        index = int.Parse(match.Groups[2].Success ? match.Groups[2].Value : match.Groups[4].Value);
        // Leading zeros are absorbed by 0*, so IN047 gives 47. IN0 returns false because no job
        // number 0 exists.
        return index > 0;
    }

    private static int CopyJobNumbers(NameTable names)
    {
        // A relay whose name or comment is a job number passes its label on to the GP
        // relay of that number: GP input point n for IN, GP output point n for OT.
        var fixedNames = 0;
        // The relay entries are snapshotted because CopyOne adds entries to the table during the
        // loop.
        foreach (var (relay, entry) in names.Relays.ToList())
        {
            // The name is tried first; the comment is only consulted when the name is not a job
            // number.
            if (!TryJobNumber(entry.Name, out var kind, out var index)
                && !TryJobNumber(entry.Comment, out kind, out index))
            {
                continue;
            }
            // Worked example: IN1 maps to relay 10, OT1 to relay 10010 and IN047 to relay 66.
            var peer = IoClass.PointToRelay(kind == "IN" ? 0 : 1, index);
            fixedNames += CopyOne(names, relay, peer);
        }
        return fixedNames;
    }

    /// <summary>
    /// Copies a label only when the destination is genuinely unnamed.
    /// </summary>
    private static int CopyOne(NameTable names, int from, int to)
    {
        // A relay named after its own number would otherwise count as a copy of itself.
        if (from == to)
        {
            return 0;
        }
        var source = names.FindRelay(from);
        if (source is null || !source.HasText)
        {
            return 0;
        }
        var destination = names.FindRelay(to);
        if (destination is not null && destination.HasText)
        {
            return 0;
        }
        // Both the short and long text are copied, so the destination gets the source's comment as
        // well.
        names.SetRelay(to, source.ShortName, source.LongName);
        return 1;
    }
}
