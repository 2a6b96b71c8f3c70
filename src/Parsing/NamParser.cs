/*
 * Converts NAM label files to and from a NameTable. ParseFile decodes the bytes through
 * TextEncoding and keeps the detected encoding on the table. Parse reads one entry per line.
 * NamWriter emits the same line shapes in number order. Lines that are neither //TYPE nor a relay
 * or register entry are skipped.
 */
using System.Text;
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Parsing;

/// <summary>
/// Reads NAM label files: a <c>//TYPE</c> line, then <c>#nnnnn,short,long</c> per relay and
/// <c>Mnnn,short,long</c> per register.
/// </summary>
public static class NamParser
{
    public static NameTable ParseFile(string path)
    {
        var text = TextEncoding.ReadAllText(path, out var encoding);
        return Parse(text, encoding);
    }

    public static NameTable Parse(string text, Encoding? encoding = null)
    {
        var table = new NameTable { SourceEncoding = encoding };
        // CRLF and lone CR are both turned into LF before splitting, so files with either line
        // ending parse the same.
        foreach (var line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (line.StartsWith("//TYPE", StringComparison.OrdinalIgnoreCase))
            {
                // The type is the trimmed text after the six-character //TYPE prefix. A later
                // //TYPE line overwrites an earlier one.
                table.Type = line[6..].Trim();
                continue;
            }

            // Splitting into at most three fields lets a long name contain commas:
            // "#00010,START,Go, then stop" gives the long name "Go, then stop". Missing fields
            // become empty, and only the address is trimmed.
            var fields = line.Split(',', 3);
            var address = fields[0].Trim();
            var shortName = fields.Length > 1 ? fields[1] : "";
            var longName = fields.Length > 2 ? fields[2] : "";
            // The digits after the prefix must parse as an int, so "#00010" becomes relay 10. The
            // M test is case-sensitive.
            if (address.StartsWith('#') && int.TryParse(address.AsSpan(1), out var relay))
            {
                table.SetRelay(relay, shortName, longName);
            }
            else if (address.StartsWith('M') && int.TryParse(address.AsSpan(1), out var register))
            {
                table.SetRegister(register, shortName, longName);
            }
        }

        return table;
    }
}

/// <summary>Writes the NAM label file that <see cref="NamParser"/> reads; entries without text are left out.</summary>
public static class NamWriter
{
    public static string Write(NameTable table)
    {
        var sb = new StringBuilder();
        sb.Append("//TYPE ").Append(table.Type).Append("\r\n");
        // Relays are zero-padded to five digits and registers to three, so relay 10 is written as
        // #00010 and register 1 as M001.
        foreach (var (number, entry) in table.Relays.Where(p => p.Value.HasText).OrderBy(p => p.Key))
            sb.Append($"#{number:D5},{NameTable.SanitizeField(entry.ShortName)},{NameTable.SanitizeField(entry.LongName)}\r\n");
        foreach (var (number, entry) in table.Registers.Where(p => p.Value.HasText).OrderBy(p => p.Key))
            sb.Append($"M{number:D3},{NameTable.SanitizeField(entry.ShortName)},{NameTable.SanitizeField(entry.LongName)}\r\n");
        return sb.ToString();
    }
}
