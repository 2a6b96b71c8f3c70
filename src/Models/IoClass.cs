/*
 * Classifies bit relays and registers into named I/O areas and converts between relay numbers and
 * 1-based point numbers. A relay number carries the area in its ten-thousands digit, a 1-based
 * word in the digits above the last one, and a bit from 0 to 7 in the last digit. PointToRelay and
 * TryRelayToPoint convert between that form and points, with IsValidRelay gating the inverse.
 * IsLadderWritable and WriteOwner tell which areas the ladder may write and why the others are
 * read-only.
 */
namespace LadderEditor.Core.Models;

public static class IoClass
{
    public const string WritableAreas = "Ladder outputs must be GP inputs (#0xxxx), external outputs (#3xxxx), specific inputs (#4xxxx) or auxiliary relays (#7xxxx).";

    public static string Name(Operand operand)
    {
        // Registers and relays use separate number spaces, so the operand kind picks which
        // classification applies to the same value.
        if (operand.Kind == OperandKind.Register)
        {
            return RegisterName(operand.Value);
        }

        return Name(operand.Value);
    }

    public static string Name(int relayNumber)
    {
        if (relayNumber < 0)
        {
            return "I/O";
        }

        // These sub-ranges are tested before the area switch so they take precedence; area-8
        // relays outside them, such as 86000, fall through to "I/O".
        if (relayNumber is >= 27000 and <= 29999)
        {
            return "Network Input";
        }
        if (relayNumber is >= 37000 and <= 39999)
        {
            return "Network Output";
        }
        if (relayNumber is >= 87000 and <= 87999)
        {
            return "Pseudo Input";
        }
        if (relayNumber is >= 80000 and <= 85999)
        {
            return "Control Status";
        }

        // For example, 30015 / 10000 gives 3, "External Output"; anything from 90000 up lands on
        // the default.
        return (relayNumber / 10000) switch
        {
            0 => "GP Input",
            1 => "GP Output",
            2 => "External Input",
            3 => "External Output",
            4 => "Specific Input",
            5 => "Specific Output",
            6 => "Interface Panel",
            7 => "Aux Relay",
            _ => "I/O",
        };
    }

    /// <summary>
    /// Bit-address conversion: <c>relay = area * 10000 + ((point-1)/8+1) * 10 + (point-1) % 8</c>.
    /// Returns -1 when there is no point to address.
    /// </summary>
    public static int PointToRelay(int area, int point)
    {
        if (point < 1 || area < 0)
        {
            return -1;
        }

        // Worked example: area 1, point 9 gives index 8, q 1, r 0, so the relay is 10000 + 20 + 0
        // = 10020, and point 1 gives 10.
        var index = point - 1;
        var q = index / 8;
        var r = index % 8;
        return area * 10000 + (q + 1) * 10 + r;
    }

    /// <summary>
    /// Inverse of <see cref="PointToRelay"/>: area index = <c>relay / 10000</c>, word
    /// = <c>(relay % 10000) / 10</c>, bit = <c>relay % 10</c>. False when the relay is
    /// not a valid point.
    /// </summary>
    public static bool TryRelayToPoint(int relay, out int area, out int point)
    {
        area = 0;
        point = 0;
        if (!IsValidRelay(relay))
        {
            return false;
        }

        area = relay / 10000;
        var withinArea = relay % 10000;
        var word = withinArea / 10;
        var bit = relay % 10;
        if (word < 1 || bit > 7)
        {
            return false;
        }

        // Tracing 10020 back: area 1, withinArea 20, word 2, bit 0, so the point is (2-1)*8+0+1 =
        // 9.
        point = (word - 1) * 8 + bit + 1;
        return point >= 1;
    }

    /// <summary>
    /// True for any well-formed bit relay (10–99999, bit 0–7, word not a multiple of 1000).
    /// </summary>
    public static bool IsValidRelay(int relayNumber)
        => relayNumber >= 10 && relayNumber <= 99999
            && relayNumber % 10 <= 7
            && (relayNumber / 10) % 1000 != 0;

    /// <summary>
    /// Areas 0, 3, 4 and 7 are the ones listed in WritableAreas.
    /// </summary>
    public static bool IsLadderWritable(int relayNumber)
        => IsValidRelay(relayNumber) && relayNumber / 10000 is 0 or 3 or 4 or 7;

    /// <summary>
    /// Why a relay may not be written by the ladder, by area.
    /// </summary>
    public static string WriteOwner(int relayNumber)
        => (relayNumber / 10000) switch
        {
            1 => "GP Output relays are set by the job (DOUT); the ladder can only read them",
            2 => "External Input relays are driven by the I/O hardware; the ladder can only read them",
            5 => "Specific Output relays are set by the system; the ladder can only read them",
            6 => "Interface Panel relays are set by the panel; the ladder can only read them",
            8 => "Control Status / Pseudo Input relays are set by the system; the ladder can only read them",
            _ => "this relay area is not writable by the ladder",
        };

    /// <summary>
    /// The arms are tested in order, so each covers only numbers above the previous bound, and
    /// negatives count as GP Register.
    /// </summary>
    private static string RegisterName(int number) => number switch
    {
        <= 559 => "GP Register",
        <= 599 => "Analog Out",
        <= 639 => "Analog In",
        _ => "System Register",
    };
}
