/*
 * Holds a rung's ordered instructions plus its Id, Part and Index. Equality and hashing use only
 * the instructions. RungBaseline relies on this to tell an edited rung from one that was merely
 * moved or renumbered. Clone keeps the Id so a baseline copy can be matched to the live rung.
 */
namespace LadderEditor.Core.Models;

public sealed class Rung : IEquatable<Rung>
{
    /// <summary>Stable identity across baseline and current snapshots.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public LadderPart Part { get; set; }
    public int Index { get; set; }
    public List<Instruction> Instructions { get; } = new();

    /// <summary>
    /// Returns the last terminator in the list, or null if there is none. TMR and CNT never match.
    /// </summary>
    public Instruction? Terminator => Instructions.LastOrDefault(i => i.Opcode.IsRungTerminator());

    public Operand? OutputOperand => Terminator?.Primary;

    public Rung Clone()
    {
        // Instructions are cloned one by one, so edits to the copy's list do not reach this rung.
        var copy = new Rung { Id = Id, Part = Part, Index = Index };
        foreach (var instruction in Instructions)
        {
            copy.Instructions.Add(instruction.Clone());
        }

        return copy;
    }

    public bool Equals(Rung? other)
    {
        // Id, Part and Index are not compared.
        if (other is null || Instructions.Count != other.Instructions.Count)
        {
            return false;
        }

        for (var i = 0; i < Instructions.Count; i++)
        {
            if (!Instructions[i].Equals(other.Instructions[i]))
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object? obj) => obj is Rung other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var instruction in Instructions)
        {
            hash.Add(instruction);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Part is printed as its numeric value, for example "P1 R3: STR #01000 / OUT #02000".
    /// </summary>
    public override string ToString() =>
        $"P{(int)Part} R{Index}: {string.Join(" / ", Instructions.Select(i => i.ToMnemonic()))}";
}
