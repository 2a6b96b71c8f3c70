namespace LadderEditor.Core.Models;

/// <summary>One line of a rung: an opcode and its operands.</summary>
public sealed class Instruction : IEquatable<Instruction>
{
    public Instruction(Opcode opcode)
        : this(opcode, [], 0)
    {
    }

    public Instruction(Opcode opcode, IEnumerable<Operand> operands, int sourceLine)
    {
        Opcode = opcode;
        Operands = new List<Operand>(operands);
        SourceLine = sourceLine;
    }

    public Opcode Opcode { get; set; }

    public List<Operand> Operands { get; }

    /// <summary>1-based line of the file the instruction was read from; 0 when it was not read from one.</summary>
    public int SourceLine { get; set; }

    public Operand? Primary => Operands.Count > 0 ? Operands[0] : null;

    public Instruction Clone() => new(Opcode, Operands, SourceLine);

    /// <summary>The CIO line, e.g. "TMR M000,10", as CioParser.ParseInstruction reads it back.</summary>
    public string ToMnemonic()
    {
        var mnemonic = Opcodes.ToMnemonic(Opcode);
        return Operands.Count == 0 ? mnemonic : mnemonic + " " + string.Join(",", Operands.Select(o => o.Raw));
    }

    /// <summary>
    /// Opcode and operands only; the source line is ignored, so a moved instruction still compares equal.
    /// </summary>
    public bool Equals(Instruction? other) =>
        other is not null && Opcode == other.Opcode && Operands.SequenceEqual(other.Operands);

    public override bool Equals(object? obj) => obj is Instruction other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Opcode);
        foreach (var operand in Operands)
        {
            hash.Add(operand);
        }

        return hash.ToHashCode();
    }

    public override string ToString() => ToMnemonic();
}
