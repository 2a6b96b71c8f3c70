using LadderEditor.Core.Models;

namespace LadderEditor.Core.Parsing;

/// <summary>
/// One line of the original listing, with the rung and instruction it
/// belongs to.
/// </summary>
public sealed record ListingLine(int FileLine, Rung Rung, int InstructionIndex, string Text)
{
    /// <summary>The line that shows the rung's start keyword.</summary>
    public bool IsRungStart => InstructionIndex == 0;

    /// <summary>The rung terminator line.</summary>
    public bool IsTerminator => InstructionIndex == Rung.Instructions.Count - 1;

    /// <summary>
    /// Throws when InstructionIndex is outside the rung's instruction list.
    /// </summary>
    public Instruction Instruction => Rung.Instructions[InstructionIndex];
}
