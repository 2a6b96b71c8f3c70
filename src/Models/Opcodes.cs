/*
 * Maps Opcode values to mnemonic text and back, and classifies each opcode for the editor. The
 * classes cover contacts, stack ops, rung terminators, coils, mid-rung functions, operand counts,
 * operand labels and the destination operand. ToMnemonic and ByMnemonic list the same spellings,
 * so adding an opcode means updating both. Invert, WithContactKind and GetContactKind convert
 * among the six contact opcodes.
 */
namespace LadderEditor.Core.Models;

public static class Opcodes
{
    /// <summary>
    /// Any opcode not listed throws, so a new enum member must be added here.
    /// </summary>
    public static string ToMnemonic(this Opcode opcode) => opcode switch
    {
        Opcode.Str => "STR",
        Opcode.StrNot => "STR-NOT",
        Opcode.And => "AND",
        Opcode.AndNot => "AND-NOT",
        Opcode.Or => "OR",
        Opcode.OrNot => "OR-NOT",
        Opcode.OrStr => "OR-STR",
        Opcode.AndStr => "AND-STR",
        Opcode.Out => "OUT",
        Opcode.Tmr => "TMR",
        Opcode.Cnt => "CNT",
        Opcode.Bmov => "BMOV",
        Opcode.Gstr => "GSTR",
        Opcode.Gout => "GOUT",
        Opcode.Sub => "SUB",
        Opcode.Pls => "PLS",
        Opcode.Plf => "PLF",
        Opcode.Add => "ADD",
        Opcode.Mul => "MUL",
        Opcode.Div => "DIV",
        Opcode.Mod => "MOD",
        Opcode.Bin => "BIN",
        Opcode.Bcd => "BCD",
        Opcode.Mov => "MOV",
        Opcode.Wand => "WAND",
        Opcode.Wor => "WOR",
        Opcode.Wxor => "WXOR",
        Opcode.Wnot => "WNOT",
        Opcode.Shl => "SHL",
        Opcode.Shr => "SHR",
        Opcode.Rol => "ROL",
        Opcode.Ror => "ROR",
        Opcode.Cmp => "CMP",
        _ => throw new ArgumentOutOfRangeException(nameof(opcode), opcode, null)
    };

    /// <summary>
    /// The lookup is case-insensitive: "str-not" finds StrNot. ToMnemonic always renders upper
    /// case.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Opcode> ByMnemonic =
        new Dictionary<string, Opcode>(StringComparer.OrdinalIgnoreCase)
        {
            ["STR"] = Opcode.Str, ["STR-NOT"] = Opcode.StrNot,
            ["AND"] = Opcode.And, ["AND-NOT"] = Opcode.AndNot,
            ["OR"] = Opcode.Or, ["OR-NOT"] = Opcode.OrNot,
            ["OR-STR"] = Opcode.OrStr, ["AND-STR"] = Opcode.AndStr,
            ["OUT"] = Opcode.Out,
            ["TMR"] = Opcode.Tmr,
            ["CNT"] = Opcode.Cnt,
            ["BMOV"] = Opcode.Bmov,
            ["GSTR"] = Opcode.Gstr, ["GOUT"] = Opcode.Gout,
            ["SUB"] = Opcode.Sub, ["PLS"] = Opcode.Pls, ["PLF"] = Opcode.Plf,
            ["ADD"] = Opcode.Add, ["MUL"] = Opcode.Mul, ["DIV"] = Opcode.Div, ["MOD"] = Opcode.Mod,
            ["BIN"] = Opcode.Bin, ["BCD"] = Opcode.Bcd,
            ["MOV"] = Opcode.Mov,
            ["WAND"] = Opcode.Wand, ["WOR"] = Opcode.Wor, ["WXOR"] = Opcode.Wxor, ["WNOT"] = Opcode.Wnot,
            ["SHL"] = Opcode.Shl, ["SHR"] = Opcode.Shr, ["ROL"] = Opcode.Rol, ["ROR"] = Opcode.Ror,
            ["CMP"] = Opcode.Cmp,
        };

    public static bool IsContact(this Opcode opcode) =>
        opcode is Opcode.Str or Opcode.StrNot or Opcode.And or Opcode.AndNot or Opcode.Or or Opcode.OrNot;

    public static bool IsInverted(this Opcode opcode) =>
        opcode is Opcode.StrNot or Opcode.AndNot or Opcode.OrNot;

    /// <summary>
    /// These two opcodes take no operands; OperandCount returns 0 for them.
    /// </summary>
    public static bool IsStackOp(this Opcode opcode) =>
        opcode is Opcode.OrStr or Opcode.AndStr;

    /// <summary>
    /// TMR, CNT, GSTR and the contacts are not terminators. Rung.Terminator picks the last
    /// instruction matching this test.
    /// </summary>
    public static bool IsRungTerminator(this Opcode opcode) => opcode is
        Opcode.Out or Opcode.Bmov or Opcode.Gout or Opcode.Sub
        or Opcode.Pls or Opcode.Plf or Opcode.Add or Opcode.Mul or Opcode.Div or Opcode.Mod
        or Opcode.Bin or Opcode.Bcd or Opcode.Mov
        or Opcode.Wand or Opcode.Wor or Opcode.Wxor or Opcode.Wnot
        or Opcode.Shl or Opcode.Shr or Opcode.Rol or Opcode.Ror
        or Opcode.Cmp;

    /// <summary>
    /// PLS and PLF end a rung but are not coil-like.
    /// </summary>
    public static bool IsCoilLike(this Opcode opcode) =>
        opcode is Opcode.Out or Opcode.Gout;

    public static bool IsMidRungFunction(this Opcode opcode) =>
        opcode is Opcode.Tmr or Opcode.Cnt;

    /// <summary>
    /// The set is exactly the terminators minus OUT, GOUT, PLS and PLF.
    /// </summary>
    public static bool UsesCioTokens(this Opcode opcode) => opcode is
        Opcode.Bmov or Opcode.Sub or Opcode.Add or Opcode.Mul or Opcode.Div or Opcode.Mod
        or Opcode.Bin or Opcode.Bcd or Opcode.Mov
        or Opcode.Wand or Opcode.Wor or Opcode.Wxor or Opcode.Wnot
        or Opcode.Shl or Opcode.Shr or Opcode.Rol or Opcode.Ror
        or Opcode.Cmp;

    /// <summary>
    /// Every opcode listed in ToMnemonic has a case. Any other value falls to 1. For opcodes with
    /// operands the count equals the length of OperandLabels.
    /// </summary>
    public static int OperandCount(this Opcode opcode) => opcode switch
    {
        Opcode.OrStr or Opcode.AndStr => 0,
        Opcode.Out or Opcode.Pls or Opcode.Plf or Opcode.Gout or Opcode.Str or Opcode.StrNot
            or Opcode.And or Opcode.AndNot or Opcode.Or or Opcode.OrNot or Opcode.Gstr => 1,
        Opcode.Tmr or Opcode.Cnt or Opcode.Bin or Opcode.Bcd or Opcode.Mov or Opcode.Wnot
            or Opcode.Cmp => 2,
        Opcode.Bmov or Opcode.Sub or Opcode.Add or Opcode.Mul or Opcode.Div or Opcode.Mod
            or Opcode.Wand or Opcode.Wor or Opcode.Wxor
            or Opcode.Shl or Opcode.Shr or Opcode.Rol or Opcode.Ror => 3,
        _ => 1
    };

    /// <summary>
    /// EditPrompt joins these labels. TMR gives "Timer register, Setpoint (0.1 s)".
    /// </summary>
    public static string[] OperandLabels(this Opcode opcode) => opcode switch
    {
        Opcode.Tmr => ["Timer register", "Setpoint (0.1 s)"],
        Opcode.Cnt => ["Counter register", "Preset"],
        Opcode.Bmov => ["Source", "Count", "Destination"],
        Opcode.Shl or Opcode.Shr or Opcode.Rol or Opcode.Ror => ["Source", "Count", "Destination"],
        Opcode.Mul => ["S1", "S2", "Dn"],
        Opcode.Sub or Opcode.Add or Opcode.Div or Opcode.Mod or Opcode.Wand or Opcode.Wor or Opcode.Wxor => ["S1", "S2", "D"],
        Opcode.Bin or Opcode.Bcd or Opcode.Mov or Opcode.Wnot => ["Source", "Destination"],
        Opcode.Cmp => ["S1", "S2"],
        _ => ["Address"]
    };

    /// <summary>
    /// Gives a zero-based position in the operand list, or -1 when there is no destination.
    /// Contacts, TMR, CNT, GSTR, CMP and the stack ops give -1. For three-operand opcodes it is the
    /// last operand.
    /// </summary>
    public static int DestinationIndex(this Opcode opcode) => opcode switch
    {
        Opcode.Out or Opcode.Gout or Opcode.Pls or Opcode.Plf => 0,
        Opcode.Bin or Opcode.Bcd or Opcode.Mov or Opcode.Wnot => 1,
        Opcode.Bmov or Opcode.Sub or Opcode.Add or Opcode.Mul or Opcode.Div or Opcode.Mod
            or Opcode.Wand or Opcode.Wor or Opcode.Wxor
            or Opcode.Shl or Opcode.Shr or Opcode.Rol or Opcode.Ror => 2,
        _ => -1
    };

    public static string EditPrompt(this Opcode opcode) =>
        string.Join(", ", opcode.OperandLabels());

    /// <summary>
    /// GSTR starts a series like STR, but it is not a contact.
    /// </summary>
    public static bool StartsSeries(this Opcode opcode) =>
        opcode is Opcode.Str or Opcode.StrNot or Opcode.Gstr;

    /// <summary>
    /// Non-contact opcodes come back unchanged, so the method can be applied to any instruction.
    /// </summary>
    public static Opcode Invert(this Opcode opcode) => opcode switch
    {
        Opcode.Str => Opcode.StrNot,
        Opcode.StrNot => Opcode.Str,
        Opcode.And => Opcode.AndNot,
        Opcode.AndNot => Opcode.And,
        Opcode.Or => Opcode.OrNot,
        Opcode.OrNot => Opcode.Or,
        _ => opcode
    };

    /// <summary>
    /// The original opcode matters only when kind is none of the three. For example, And with (Or,
    /// true) gives OrNot.
    /// </summary>
    public static Opcode WithContactKind(this Opcode opcode, ContactKind kind, bool inverted) =>
        kind switch
        {
            ContactKind.Str => inverted ? Opcode.StrNot : Opcode.Str,
            ContactKind.And => inverted ? Opcode.AndNot : Opcode.And,
            ContactKind.Or => inverted ? Opcode.OrNot : Opcode.Or,
            _ => opcode,
        };

    /// <summary>
    /// Returns null for non-contacts. Together with IsInverted, the result rebuilds the opcode
    /// through WithContactKind.
    /// </summary>
    public static ContactKind? GetContactKind(this Opcode opcode) => opcode switch
    {
        Opcode.Str or Opcode.StrNot => ContactKind.Str,
        Opcode.And or Opcode.AndNot => ContactKind.And,
        Opcode.Or or Opcode.OrNot => ContactKind.Or,
        _ => null,
    };
}
