namespace LadderEditor.Core.Hses;

/// <summary>
/// HSES CIO mapping. A CIO bit #ddddn maps to HSES as
/// instance = dddd, bit = n.
/// </summary>
public static class HsesIo
{
    public const int MinRelay = 10;
    public const int MaxRelay = 99999;
    public const int MaxInstance = 65535;

    /// <summary>
    /// Split CIO n to (instance, bit). Returns false with an
    /// editor-friendly message when n can't be an HSES relay.
    /// </summary>
    public static bool TrySplit(int relay, out ushort instance, out int bit, out string? error)
    {
        // Outputs are zeroed first so every failure path leaves them defined; instance and bit
        // hold no meaning when false is returned.
        instance = 0; bit = 0; error = null;
        if (relay < MinRelay || relay > MaxRelay)
        {
            error = $"#{relay} is outside the CIO range (#00010–#99999).";
            return false;
        }
        // The last decimal digit is the bit, so #50054 gives instance 5005, bit 4.
        bit = relay % 10;
        if (bit > 7)
        {
            error = $"#{relay:D5} is not a CIO bit (last digit must be 0–7).";
            return false;
        }
        var inst = relay / 10;
        // MaxRelay / 10 is 9999, so this check does not fire while the range check above holds.
        if (inst > MaxInstance)
        {
            error = $"#{relay:D5} maps to HSES instance {inst}, beyond the 16-bit limit.";
            return false;
        }
        instance = (ushort)inst;
        return true;
    }

    public static bool IsHsesRelay(int relay) => TrySplit(relay, out _, out _, out _);

    /// <summary>
    /// Unchecked arithmetic: no range or last-digit validation, so a caller passing an invalid
    /// relay gets a value without error.
    /// </summary>
    public static int Instance(int relay) => relay / 10;
    public static int Bit(int relay) => relay % 10;
    public static int FirstRelay(int instance) => instance * 10;

    /// <summary>
    /// bit is used directly as a shift count; callers keep it in 0–7 for a byte.
    /// </summary>
    public static bool IsOn(byte word, int bit) => ((word >> bit) & 1) != 0;
    public static byte WithBit(byte word, int bit, bool on) => on
        ? (byte)(word | (1 << bit))
        : (byte)(word & ~(1 << bit));
}
