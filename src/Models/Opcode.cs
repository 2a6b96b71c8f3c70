namespace LadderEditor.Core.Models;

/// <summary>
/// Ladder instructions. Every opcode except RST and SEG has a CIO mnemonic in <see cref="Opcodes"/>.
/// </summary>
public enum Opcode
{
    Str, StrNot, And, AndNot, Or, OrNot, OrStr, AndStr,
    Out, Tmr, Cnt, Bmov, Gstr, Gout, Sub, Pls, Plf,
    Add, Mul, Div, Mod, Bin, Bcd, Mov,
    Wand, Wor, Wxor, Wnot, Shl, Shr, Rol, Ror, Cmp,
    Rst, Seg,
}

/// <summary>How a contact joins the rung: it starts a block, or continues it in series or in parallel.</summary>
public enum ContactKind { Str, And, Or }

public enum OperandKind { Relay, Register, Constant, WordRelay }

/// <summary>A rung compared with the rungs captured at load time.</summary>
public enum RungEditState { Unchanged, Added, Modified }

/// <summary>The two program parts of a CIO file: PART 1 (system) and PART 2 (user).</summary>
public enum LadderPart { System = 1, User = 2 }

/// <summary>IO_NAME.DAT sections, in relay area order (area = (int)section).</summary>
public enum IoNameDatSection { In, Out, ExIn, ExOut, SpecificIn, SpecificOut, Interface, Aux, Status }

public enum ControllerFamily { Dx100, Dx200, Yrc1000 }
