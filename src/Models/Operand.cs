/*
 * Holds an immutable operand: its kind, the raw text as written and a numeric value. Operands are
 * built by factory methods or parsed from tokens by three parsers that accept different forms.
 * Display renders a normalized form, while ToString returns Raw. Equality and hashing use only
 * Kind and Value, so "#12" and "#00012" compare equal.
 */
namespace LadderEditor.Core.Models;

public sealed class Operand : IEquatable<Operand>
{
    public OperandKind Kind { get; }
    public string Raw { get; }
    public int Value { get; }

    private Operand(OperandKind kind, string raw, int value)
    {
        Kind = kind;
        Raw = raw;
        Value = value;
    }

    /// <summary>
    /// The number-only factories build padded raw text: Relay(12) gives "#00012" and Register(7)
    /// gives "M007". Wider numbers print in full.
    /// </summary>
    public static Operand Relay(int number) => new(OperandKind.Relay, $"#{number:D5}", number);
    public static Operand Relay(string raw, int number) => new(OperandKind.Relay, raw, number);
    public static Operand Register(int number) => new(OperandKind.Register, $"M{number:D3}", number);
    public static Operand Register(string raw, int number) => new(OperandKind.Register, raw, number);
    public static Operand Constant(int value) => new(OperandKind.Constant, value.ToString(), value);
    public static Operand Constant(string raw, int value) => new(OperandKind.Constant, raw, value);
    public static Operand WordRelay(int number) => new(OperandKind.WordRelay, $"W#{number:D5}", number);
    public static Operand WordRelay(string raw, int number) => new(OperandKind.WordRelay, raw, number);

    /// <summary>
    /// Accepts W#, # and M tokens. Bare numbers become constants only within 0..0xFFFF. For
    /// example, "1234" is a constant here but relay #01234 in TryParse.
    /// </summary>
    public static bool TryParseCioToken(string token, out Operand? operand)
    {
        token = token.Trim();
        operand = null;
        if (token.Length == 0)
        {
            return false;
        }

        // A "W#" token with a non-numeric tail falls through to the later checks. None of them
        // match a leading 'W', so the method returns false.
        if (token.StartsWith("W#", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(token.AsSpan(2), out var word))
        {
            operand = WordRelay(token, word);
            return true;
        }

        if (token[0] == '#')
        {
            return TryParse(token, out operand);
        }

        if (token[0] is 'M' or 'm')
        {
            return TryParse(token, out operand);
        }

        if (int.TryParse(token, out var constant) && constant is >= 0 and <= 0xFFFF)
        {
            operand = Constant(token, constant);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A bare number within 0..0x3E7 becomes a register with padded raw text. Anything outside that
    /// range fails.
    /// </summary>
    public static bool TryParseRegister(string token, out Operand? operand)
    {
        token = token.Trim();
        operand = null;
        if (token.Length == 0)
        {
            return false;
        }

        if (token[0] is 'M' or 'm')
        {
            // TryParse builds a Register for any numeric M token, so the kind check passes
            // whenever parsing succeeds.
            return TryParse(token, out operand) && operand!.Kind == OperandKind.Register;
        }

        if (int.TryParse(token, out var reg) && reg is >= 0 and <= 0x3E7)
        {
            operand = Register(reg);
            return true;
        }

        return false;
    }

    public static bool TryParse(string token, out Operand? operand)
    {
        token = token.Trim();
        operand = null;
        if (token.Length == 0)
        {
            return false;
        }

        if (token[0] == '#')
        {
            if (int.TryParse(token.AsSpan(1), out var relay))
            {
                operand = Relay(token, relay);
                return true;
            }
            return false;
        }

        if (token[0] is 'M' or 'm')
        {
            if (int.TryParse(token.AsSpan(1), out var reg))
            {
                operand = Register(token, reg);
                return true;
            }
            return false;
        }

        // "1234" becomes Relay "#01234" and "50" becomes Constant 50. "100000" is above the relay
        // range, so it stays a constant.
        if (int.TryParse(token, out var constant))
        {
            if (constant is >= 1000 and <= 99999)
            {
                operand = Relay("#" + constant.ToString("D5"), constant);
                return true;
            }

            operand = Constant(token, constant);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Relays and registers are reformatted from Value, so raw "#12" displays as "#00012".
    /// Constants show Raw unchanged.
    /// </summary>
    public string Display => Kind switch
    {
        OperandKind.Relay => $"#{Value:D5}",
        OperandKind.WordRelay => $"W#{Value:D5}",
        OperandKind.Register => $"M{Value:D3}",
        _ => Raw,
    };

    /// <summary>
    /// Raw is ignored, so tokens that differ only in padding or case are equal.
    /// </summary>
    public bool Equals(Operand? other) =>
        other is not null && Kind == other.Kind && Value == other.Value;

    public override bool Equals(object? obj) => obj is Operand other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Kind, Value);

    public override string ToString() => Raw;
}
