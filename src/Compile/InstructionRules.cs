namespace LadderEditor.Core.Compile;

using LadderEditor.Core.Models;

/// <summary>
/// The operand-effects model: which operand kinds an instruction may take, and which bit or
/// word it writes.
///
/// `Operand.Relay` and `Operand.WordRelay` carry the word/bit distinction (`#03010` vs `W#03010`).
///
/// Writes into a word are modelled as sixteen bit relays written: the eight bits of its relay
/// group and the eight bits of the group after it.
/// </summary>
public static class InstructionRules
{
  /// <summary>Yields one problem description for each operand the instruction does not accept.</summary>
  public static IEnumerable<string> Check(Instruction instruction)
  {
    // An opcode without an entry gets no specs, so its operands are never checked and nothing is
    // reported.
    Spec[] specs = SpecsFor(instruction.Opcode);
    string name = Opcodes.ToMnemonic(instruction.Opcode);
    string[] labels = Opcodes.OperandLabels(instruction.Opcode);

    // Stops at the shorter of specs and operands: a missing operand is not reported here, and
    // extra operands are ignored.
    for (int i = 0; i < specs.Length && i < instruction.Operands.Count; i++)
    {
      Operand operand = instruction.Operands[i];
      if (!Accepts(specs[i], operand))
      {
        // Falls back to a 1-based position when the opcode names fewer labels than it has specs.
        string label = i < labels.Length ? labels[i] : $"operand {i + 1}";
        yield return $"{name} {label} must be {Describe(specs[i])} (got {operand.Raw}).";
      }
    }
  }

  /// <summary>
  /// Min and Max bound constants; for a DestRegister spec, Max also lowers the register ceiling
  /// below DestRegisterMax.
  /// </summary>
  private sealed record Spec(Allow Allowed, int Min = 0, int Max = 65535);

  [Flags]
  private enum Allow
  {
    None         = 0,
    Decimal      = 1 << 0,   // a constant in [Min, Max]
    SourceRegister = 1 << 1, // M000–M999
    DestRegister = 1 << 2,   // M000–M599
    CurrentRegister = 1 << 3,// M000–M559 (TMR/CNT current value)
    RelayBit     = 1 << 4,   // #XXXXX - a single bit
    RelayByte    = 1 << 5,   // #XXXX0 - eight bits
    RelayWord    = 1 << 6    // W#XXXX0 - sixteen bits
  }

  public const int SourceRegisterMax = 999;
  public const int DestRegisterMax = 599;
  public const int CurrentRegisterMax = 559;

  private static readonly Spec Bit = new(Allow.RelayBit);
  private static readonly Spec Byte = new(Allow.RelayByte);

  // A numeric operand: a constant or a source register.
  private static readonly Spec NumOrReg = new(Allow.Decimal | Allow.SourceRegister);

  // Anything readable as a register.
  private static readonly Spec AnySource = new(Allow.Decimal | Allow.SourceRegister | Allow.RelayByte | Allow.RelayWord);

  // A register or relay that can be written.
  private static readonly Spec AnyDest = new(Allow.DestRegister | Allow.RelayByte | Allow.RelayWord);

  private static readonly Spec RegOrRelaySource = new(Allow.SourceRegister | Allow.RelayByte | Allow.RelayWord);

  // SUB / ADD / DIV / MOD's third operand is a register but not a relay.
  private static readonly Spec RegDest = new(Allow.DestRegister);

  /// <summary>
  /// Each array is positional: entry i checks operand i.
  /// </summary>
  private static Spec[] SpecsFor(Opcode opcode) => opcode switch
  {
    Opcode.Str or Opcode.StrNot or Opcode.And or Opcode.AndNot
      or Opcode.Or or Opcode.OrNot or Opcode.Out or Opcode.Pls or Opcode.Plf => new[] { Bit },
    Opcode.Gstr or Opcode.Gout => new[] { Byte },
    Opcode.Tmr or Opcode.Cnt => new[] { new Spec(Allow.CurrentRegister), NumOrReg },
    Opcode.Sub or Opcode.Add or Opcode.Div or Opcode.Mod => new[] { NumOrReg, NumOrReg, RegDest },
    Opcode.Mul => new[] { NumOrReg, NumOrReg, new Spec(Allow.DestRegister, Max: DestRegisterMax - 1) },
    Opcode.Bin or Opcode.Bcd => new[] { RegOrRelaySource, AnyDest },
    Opcode.Mov or Opcode.Wnot => new[] { AnySource, AnyDest },
    Opcode.Wand or Opcode.Wor or Opcode.Wxor => new[] { AnySource, AnySource, AnyDest },
    Opcode.Shl or Opcode.Shr or Opcode.Rol or Opcode.Ror => new[] { AnySource, new Spec(Allow.Decimal, 0, 16), AnyDest },
    Opcode.Bmov => new[]
    {
      new Spec(Allow.SourceRegister | Allow.RelayByte),
      new Spec(Allow.Decimal, 1, SourceRegisterMax),
      new Spec(Allow.DestRegister | Allow.RelayByte)
    },
    Opcode.Cmp => new[] { AnySource, AnySource },
    _ => Array.Empty<Spec>()
  };

  private static bool Accepts(Spec spec, Operand operand)
  {
    Allow flags = spec.Allowed;

    switch (operand.Kind)
    {
      case OperandKind.Constant:
        // A constant is accepted only when the spec allows decimals and the value lies within
        // [Min, Max] inclusive.
        return flags.HasFlag(Allow.Decimal) && operand.Value >= spec.Min && operand.Value <= spec.Max;

      case OperandKind.Register:
        // Register checks run widest first, so a spec with SourceRegister accepts up to M999 even
        // if it also carries a tighter destination bound.
        if (operand.Value < 0) return false;
        if (flags.HasFlag(Allow.SourceRegister) && operand.Value <= SourceRegisterMax) return true;
        // Math.Min keeps a spec's default Max of 65535 from widening the destination range past
        // M599.
        if (flags.HasFlag(Allow.DestRegister) && operand.Value <= Math.Min(DestRegisterMax, spec.Max)) return true;
        return flags.HasFlag(Allow.CurrentRegister) && operand.Value <= CurrentRegisterMax;

      case OperandKind.Relay:
        if (!IoClass.IsValidRelay(operand.Value)) return false;
        if (flags.HasFlag(Allow.RelayBit)) return true;
        // A byte operand must name bit 0 of its group, e.g. 12340 is accepted and 12343 is not.
        return flags.HasFlag(Allow.RelayByte) && operand.Value % 10 == 0;

      case OperandKind.WordRelay:
        // A word relay must name bit 0 of its group, same as a byte.
        return flags.HasFlag(Allow.RelayWord) && IoClass.IsValidRelay(operand.Value) && operand.Value % 10 == 0;

      default: // no other operand kind is acceptable
        return false;
    }
  }

  private static string Describe(Spec spec)
  {
    Allow flags = spec.Allowed;
    var parts = new List<string>();

    // The default range reads "0–65535"; any narrower range, such as SHL's 0–16 count, is printed
    // from Min and Max.
    if (flags.HasFlag(Allow.Decimal)) parts.Add(spec is { Min: 0, Max: ushort.MaxValue } ? "a decimal 0–65535" : $"a decimal {spec.Min}–{spec.Max}");
    // Checked in the same narrowest-first order as the register text; D3 pads a lowered ceiling to
    // three digits, e.g. 598 as M598.
    if (flags.HasFlag(Allow.CurrentRegister)) parts.Add($"a register M000–M{CurrentRegisterMax}");
    else if (flags.HasFlag(Allow.DestRegister)) parts.Add($"a register M000–M{Math.Min(DestRegisterMax, spec.Max):D3}");
    else if (flags.HasFlag(Allow.SourceRegister)) parts.Add($"a register M000–M{SourceRegisterMax}");
    if (flags.HasFlag(Allow.RelayBit)) parts.Add("a relay #XXXXX");
    if (flags.HasFlag(Allow.RelayByte)) parts.Add("a relay byte #XXXX0");
    if (flags.HasFlag(Allow.RelayWord)) parts.Add("a relay word W#XXXX0");

    // Joins as "a, b or c"; an empty list reads "omitted".
    return parts.Count switch { 0 => "omitted", 1 => parts[0], _ => string.Join(", ", parts.Take(parts.Count - 1)) + " or " + parts[^1] };
  }

  /// <summary>
  /// The bit relays an instruction writes. `OUT`/`PLS`/`PLF` write only their named relay;
  /// other relay destinations write the eight bits of the relay's group, and a word relay
  /// writes the eight bits of its group and of the group after it.
  /// </summary>
  public static IEnumerable<int> WrittenRelayBits(Instruction instruction)
  {
    int index = Opcodes.DestinationIndex(instruction.Opcode);
    // An opcode with no destination or a short operand list writes nothing.
    if (index < 0 || index >= instruction.Operands.Count) yield break;

    Operand operand = instruction.Operands[index];
    switch (operand.Kind)
    {
      case OperandKind.Relay:
        bool single = instruction.Opcode is Opcode.Out or Opcode.Pls or Opcode.Plf;
        if (single) { yield return operand.Value; }
        else
        {
          // Drops the bit digit: relay 12345 gives group 12340, so bits 12340–12347 are yielded.
          int group = operand.Value / 10 * 10;
          for (int bit = 0; bit < 8; bit++) yield return group + bit;
        }
        break;

      case OperandKind.WordRelay:
        int wordGroup = operand.Value / 10 * 10;
        for (int bit = 0; bit < 8; bit++)
        {
          yield return wordGroup + bit;
          // Bits are interleaved with the next group: 12340, 12350, 12341, 12351, and so on.
          yield return wordGroup + 10 + bit;
        }
        break;
    }
  }

  /// <summary>
  /// The data register an instruction writes, or null when it writes none. `TMR` and `CNT`
  /// write their current-value register, the first operand.
  /// </summary>
  public static Operand WrittenRegister(Instruction instruction)
  {
    int index = Opcodes.DestinationIndex(instruction.Opcode);
    // The current-value register is operand 0 for TMR and CNT, overriding the usual destination
    // index.
    if (instruction.Opcode is Opcode.Tmr or Opcode.Cnt) index = 0;
    if (index < 0 || index >= instruction.Operands.Count) return null;

    Operand operand = instruction.Operands[index];
    // A relay destination returns null here; its writes come from WrittenRelayBits.
    return operand.Kind == OperandKind.Register ? operand : null;
  }
}
