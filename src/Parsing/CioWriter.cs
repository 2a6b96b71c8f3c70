/*
 * Serializes a CioProgram into the .cio layout that CioParser reads: header lines, memory map,
 * key, both instruction parts, END, and then the four padded alarm/message blocks. WriteFile saves
 * the text with an encoding chosen from the program's source encoding and the text itself, then
 * points SourcePath at the new file.
 */
using System.Text;
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Parsing;

/// <summary>
/// Serializes a <see cref="CioProgram"/> back to the .cio format.
/// </summary>
public static class CioWriter
{
    public static string Write(CioProgram program)
    {
        var sb = new StringBuilder();

        var profile = ControllerProfile.FromMarker(program.Marker);
        // An empty or blank marker is replaced by the profile's default marker.
        sb.AppendLine(string.IsNullOrWhiteSpace(program.Marker) ? profile.Marker : program.Marker);
        sb.AppendLine("//NAME " + program.Name);
        sb.AppendLine("//ATTR " + program.Attr);
        // CioListing.HeaderLineCount counts this line under the same condition, so the two must
        // change together or listing line numbers will drift.
        if (profile.WritesCioap || !string.IsNullOrWhiteSpace(program.Cioap))
            sb.AppendLine("//CIOAP " + program.Cioap);

        sb.AppendLine("//$M");
        foreach (var row in program.MemoryMap)
            sb.AppendLine(string.Join(",", row));

        sb.AppendLine("//KEY " + program.Key);
        sb.AppendLine("PART 1");
        // Rungs are written as flat instruction lines with no separators; the parser rebuilds rung
        // boundaries from terminator opcodes.
        foreach (var rung in program.SystemRungs)
            foreach (var ins in rung.Instructions)
                sb.AppendLine(ins.ToMnemonic());

        sb.AppendLine("PART 2");
        foreach (var rung in program.UserRungs)
            foreach (var ins in rung.Instructions)
                sb.AppendLine(ins.ToMnemonic());

        sb.AppendLine("END");

        WriteBlock(sb, "//ALARM1", program.Alarm1);
        WriteBlock(sb, "//ALARM2", program.Alarm2);
        WriteBlock(sb, "//MESSAGE1", program.Message1);
        WriteBlock(sb, "//MESSAGE2", program.Message2);

        return sb.ToString();
    }

    public static void WriteFile(CioProgram program, string path)
    {
        var text = Write(program);
        TextEncoding.WriteAllText(path, text, TextEncoding.ForSaving(program.SourceEncoding, text));
        program.SourcePath = path;
    }

    private static void WriteBlock(StringBuilder sb, string header, IReadOnlyList<string> lines)
    {
        // These blocks always end lines with CRLF, whatever newline AppendLine uses above. A block
        // of 3 lines gets its header, those 3 lines and 125 blank lines. When read back, the
        // padding becomes empty entries, so a reloaded block already holds 128 lines and gets no
        // further padding.
        sb.Append(header).Append("\r\n");
        foreach (var l in lines) sb.Append(l).Append("\r\n");
        // Each message/alarm block is padded to 128 lines.
        for (int i = lines.Count; i < 128; i++) sb.Append("\r\n");
    }
}
