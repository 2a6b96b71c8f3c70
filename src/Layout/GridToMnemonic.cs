/*
 * Edits a rung's instruction list in place by index. An out-of-range index is rejected when
 * replacing, clamped when inserting and ignored when removing.
 */
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Layout;

/// <summary>Converts between stored mnemonic rungs and the grid-based ladder editor model.</summary>
public static class GridToMnemonic
{
    /// <summary>
    /// Returns clones, so the caller can change the list without touching the rung.
    /// </summary>
    public static List<Instruction> FromRung(Rung rung) =>
        rung.Instructions.Select(i => i.Clone()).ToList();

    public static void ReplaceInstruction(Rung rung, int index, Instruction instruction)
    {
        if (index < 0 || index >= rung.Instructions.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // The new instruction takes over the replaced entry's source line.
        instruction.SourceLine = rung.Instructions[index].SourceLine;
        rung.Instructions[index] = instruction;
    }

    public static void InsertInstruction(Rung rung, int index, Instruction instruction)
    {
        // For example, -1 inserts at the start, and any index past the end appends.
        index = Math.Clamp(index, 0, rung.Instructions.Count);
        rung.Instructions.Insert(index, instruction);
    }

    public static void RemoveInstruction(Rung rung, int index)
    {
        if (index < 0 || index >= rung.Instructions.Count)
        {
            return;
        }

        // A rung never loses its last instruction this way.
        if (rung.Instructions.Count <= 1)
        {
            return;
        }

        rung.Instructions.RemoveAt(index);
    }
}
