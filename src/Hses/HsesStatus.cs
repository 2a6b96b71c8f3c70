/*
 * Decodes the controller's status reply into two 32-bit words and exposes their flag bits as named
 * properties, plus a one-line text summary. TryParse builds the struct from a reply payload, and
 * each property reads one bit of Data1 or Data2 when asked, so only the two words are stored.
 */
namespace LadderEditor.Core.Hses;

/// <summary>
/// Controller status: Object114, instance 0001, attribute 0,
/// get_all service. The 8-byte payload holds two little-endian
/// 32-bit words, Data1 and Data2.
/// </summary>
public readonly record struct HsesStatus(uint Data1, uint Data2)
{
    public const ushort Command = 0x72;   // Object114
    public const ushort Instance = 1;
    public const byte Attribute = 0x00;
    public const byte GetAll = 0x01;
    /// <summary>
    /// With HsesIo.TrySplit this relay gives instance 5005, bit 4; the Teach relay below gives
    /// instance 5005, bit 3.
    /// </summary>
    public const int PlayModeRelay = 50054;   // bit = Play
    public const int TeachModeRelay = 50053;  // bit = Teach

    // ── Data1 ────────────────────────────────────────────────────────
    public bool Step         => Bit(Data1, 0);
    public bool OneCycle     => Bit(Data1, 1);
    public bool Continuous   => Bit(Data1, 2);
    public bool Running      => Bit(Data1, 3);
    public bool SafetySpeed  => Bit(Data1, 4);
    public bool Teach        => Bit(Data1, 5);
    public bool Play         => Bit(Data1, 6);
    public bool CommandRemote => Bit(Data1, 7);

    // ── Data2 ────────────────────────────────────────────────────────
    public bool HoldPendant  => Bit(Data2, 1);
    public bool HoldExternal => Bit(Data2, 2);
    public bool HoldCommand  => Bit(Data2, 3);
    public bool Alarm        => Bit(Data2, 4);
    public bool Error        => Bit(Data2, 5);
    public bool ServoOn      => Bit(Data2, 6);
    public bool Hold         => HoldPendant || HoldExternal || HoldCommand;

    /// <summary>
    /// Play takes precedence over Teach, then CommandRemote; with none set the mode is a dash.
    /// </summary>
    public string Mode => Play ? "PLAY" : Teach ? "TEACH" : CommandRemote ? "REMOTE" : "—";

    // ── Single-line summary for chip display ─────────────────────────
    public string Summary()
    {
        var parts = new System.Collections.Generic.List<string>
        {
            Mode,
            ServoOn ? "Servo ON" : "Servo OFF",
        };
        if (Running) parts.Add("Running");
        if (Hold)    parts.Add("HOLD");
        if (Alarm)   parts.Add("ALARM");
        if (Error)   parts.Add("ERROR");
        // Added only beside PLAY or TEACH, because with neither set Mode already reads REMOTE.
        if (CommandRemote && (Play || Teach)) parts.Add("Remote");
        return string.Join(" · ", parts);
    }

    public static bool TryParse(System.ReadOnlySpan<byte> payload, out HsesStatus status)
    {
        status = default;
        // A short payload returns false and leaves status at default, so every flag reads false.
        if (payload.Length < 8) return false;
        // Bytes 0–3 form Data1 and 4–7 form Data2, and any later bytes are ignored; for example 08
        // 00 00 00 gives Data1 = 8, so Running is true.
        status = new HsesStatus(ReadU32(payload, 0), ReadU32(payload, 4)); // little-endian
        return true;
    }

    private static bool Bit(uint word, int bit) => ((word >> bit) & 1u) != 0;
    private static uint ReadU32(System.ReadOnlySpan<byte> b, int i)
        => (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24));
}
