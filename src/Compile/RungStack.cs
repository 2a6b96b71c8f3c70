namespace LadderEditor.Core.Compile;

using LadderEditor.Core.Models;

/// <summary>
/// The evaluation stack a rung is built on, modelled so a miswired rung is reported here
/// instead of being pushed to the PLC.
///
///  - `STR`/`STR~`/`GSTR` push a block.
///  - `AND`/`OR` and their negations need a block on the stack.
///  - `OR-STR`/`AND-STR` join two blocks into one.
///  - `TMR` needs one input block; `CNT` needs a count block and a reset block.
///  - A rung terminator needs exactly one block left.
///</summary>
public static class RungStack
{
  /// <summary>
  /// Applies one instruction to a stack depth and returns a problem description, or null.
  /// `depth` is the number of unjoined blocks on the stack.
  /// </summary>
  public static string? Step(ref int depth, Opcode opcode)
  {
    string name = Opcodes.ToMnemonic(opcode);

    switch (opcode)
    {
      case Opcode.Str or Opcode.StrNot or Opcode.Gstr:
        depth++;
        return null;

      case Opcode.And or Opcode.AndNot or Opcode.Or or Opcode.OrNot:
        if (depth >= 1) return null;
        // After an error the depth is repaired so later instructions are judged as if the rung
        // were well formed, and one fault is not reported again for every following instruction.
        depth = 1;
        return $"{name} has no preceding STR block.";

      case Opcode.OrStr or Opcode.AndStr:
        // Joining two blocks leaves one, so the depth drops by one.
        if (depth >= 2) { depth--; return null; }
        depth = Math.Max(depth, 1);
        return $"{name} needs two blocks on the stack.";

      case Opcode.Tmr:
        if (depth >= 1) return null;
        depth = 1;
        return "TMR has no input block.";

      case Opcode.Cnt:
        // CNT takes its two blocks and leaves one.
        if (depth >= 2) { depth--; return null; }
        depth = 1;
        return "CNT needs a count block and a reset block (two STR blocks).";

      default:
        // Any other opcode that does not end a rung leaves the stack as it was.
        if (!Opcodes.IsRungTerminator(opcode)) return null;
        if (depth == 1) return null;

        string? problem = depth == 0
          ? $"{name} has no input block."
          : $"{name} has {depth} unjoined blocks; join them with OR-STR or AND-STR.";
        // Resets to one block so checking can go on past a bad terminator.
        depth = 1;
        return problem;
    }
  }

  /// <summary>
  /// The stack depth before instruction index `count` executes.
  /// </summary>
  public static int DepthAfter(IReadOnlyList<Instruction> instructions, int count)
  {
    // Starts empty and runs Step on instructions 0 to count−1, clamped to the list length;
    // problems are thrown away and only the depth is kept.
    int depth = 0;
    for (int i = 0; i < count && i < instructions.Count; i++)
      Step(ref depth, instructions[i].Opcode);
    return depth;
  }
}
