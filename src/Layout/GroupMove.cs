using LadderEditor.Core.Models;

namespace LadderEditor.Core.Layout;

/// <summary>What a schematic cell draws.</summary>
public enum CellKind { Empty, Contact, Coil, Function, Pulse, WireH, WireV, Junction }

/// <summary>Where a dropped part landed relative to its target cell.</summary>
public enum DropZone { On, Before, After, Below }

/// <summary>
/// A group move (GRP): a GSTR directly followed by a GOUT, moving one relay group to another.
/// </summary>
public static class GroupMove
{
    /// <summary>True when a GSTR at <paramref name="index"/> is directly followed by a GOUT.</summary>
    public static bool IsPair(IReadOnlyList<Instruction> instructions, int index) =>
        index >= 0 && index + 1 < instructions.Count
        && instructions[index].Opcode == Opcode.Gstr
        && instructions[index + 1].Opcode == Opcode.Gout;

    /// <summary>True when <paramref name="index"/> is either half of a GSTR/GOUT pair.</summary>
    public static bool TryGetPair(IReadOnlyList<Instruction> instructions, int index, out int gstr, out int gout)
    {
        gstr = IsPair(instructions, index) ? index : IsPair(instructions, index - 1) ? index - 1 : -1;
        gout = gstr < 0 ? -1 : gstr + 1;
        return gstr >= 0;
    }

    /// <summary>True when the rung is exactly one GSTR/GOUT pair.</summary>
    public static bool IsGroupMoveRung(Rung rung) => rung.Instructions.Count == 2 && IsPair(rung.Instructions, 0);
}
