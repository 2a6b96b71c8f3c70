/*
 * Turns .cio text into a CioProgram in a single pass over its lines, using a small state machine:
 * header fields, then memory-map rows, then instruction lines grouped into system rungs and, after
 * "PART 2", user rungs, and finally the alarm and message blocks, which are kept verbatim.
 * Instructions collect in a pending list. FlushRung moves them into a new Rung at a terminator
 * opcode, at a part switch, at END and at the end of the text, so trailing instructions with no
 * terminator still become a rung. ParseFile wraps Parse and records the path and the detected
 * encoding for a later save.
 */
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Parsing;

/// <summary>Thrown when a .cio file cannot be understood. Carries the 1-based file line.</summary>
public sealed class CioParseException : Exception
{
    public int Line { get; }
    /// <summary>
    /// A line of 0 means no position is known, so the message gets no "Line n:" prefix.
    /// </summary>
    public CioParseException(string message, int line = 0) : base(line > 0 ? $"Line {line}: {message}" : message) => Line = line;
}

/// <summary>
/// Parses CIO ladder files (*.cio).
///
/// File layout:
/// <code>
///   /CIOPRG1750VR
///   //NAME 80026
///   //ATTR Hitachi
///   //CIOAP
///   //$M
///   1900,0,40       (memory map rows)
///   //KEY 0
///   PART 1
///   ...system rungs...
///   PART 2
///   ...user rungs...
///   END
///   //ALARM1 ... //ALARM2 ... //MESSAGE1 ... //MESSAGE2
/// </code>
/// A rung is a run of instructions terminated by its terminator opcode.
/// </summary>
public static class CioParser
{
    public static CioProgram ParseFile(string path)
    {
        // The encoding found while reading is stored on the program so that WriteFile can choose a
        // matching encoding when saving.
        var text = TextEncoding.ReadAllText(path, out var enc);
        var program = Parse(text);
        program.SourcePath = path;
        program.SourceEncoding = enc;
        return program;
    }

    public static CioProgram Parse(string text)
    {
        // CRLF and lone CR are both normalised to LF before splitting, so lineNo matches the
        // file's line numbers whatever line endings it uses; a trailing newline leaves an empty
        // last element, which is dealt with after the loop.
        var raw = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var program = new CioProgram();

        Section section = Section.Header;
        LadderPart part = LadderPart.System;
        var pending = new List<Instruction>();           // instructions of the rung currently being built
        int memRow = 0;

        for (int li = 0; li < raw.Length; li++)
        {
            var lineNo = li + 1;
            var original = raw[li];
            // Only trailing whitespace is removed, so an indented "PART 1" or "END" does not match
            // the exact comparisons below; trailer blocks store the untouched original instead.
            var line = original.TrimEnd();

            switch (section)
            {
                case Section.Header:
                    // Every check is case-insensitive; the slices at 6 and 7 skip the
                    // "//NAME"/"//ATTR" and "//CIOAP" keywords themselves.
                    if (line.StartsWith("/CIOPRG", StringComparison.OrdinalIgnoreCase))
                        program.Marker = line.Trim();
                    else if (line.StartsWith("//NAME", StringComparison.OrdinalIgnoreCase))
                        program.Name = line[6..].Trim();
                    else if (line.StartsWith("//ATTR", StringComparison.OrdinalIgnoreCase))
                        program.Attr = line[6..].Trim();
                    else if (line.StartsWith("//CIOAP", StringComparison.OrdinalIgnoreCase))
                        program.Cioap = line[7..].Trim();
                    else if (line.Equals("//$M", StringComparison.OrdinalIgnoreCase))
                    {
                        section = Section.Memory;
                        memRow = 0;
                    }
                    else if (line.StartsWith("//KEY", StringComparison.OrdinalIgnoreCase))
                    {
                        // A //KEY value that is not an integer is ignored and Key keeps its
                        // previous value.
                        if (int.TryParse(line[5..].Trim(), out var k)) program.Key = k;
                    }
                    else if (line.Equals("PART 1", StringComparison.OrdinalIgnoreCase))
                    {
                        section = Section.Program;
                        part = LadderPart.System;
                    }
                    else if (line.Length > 0 && !line.StartsWith("//"))
                    {
                        // Unknown lines starting with "//" are skipped silently, but any other
                        // non-empty text in the header stops the parse.
                        throw new CioParseException($"Unexpected header line '{line}'", lineNo);
                    }
                    break;

                case Section.Memory:
                    // //KEY ends the memory map and returns to Header, which then waits for "PART
                    // 1".
                    if (line.StartsWith("//KEY", StringComparison.OrdinalIgnoreCase))
                    {
                        if (int.TryParse(line[5..].Trim(), out var k)) program.Key = k;
                        section = Section.Header;
                    }
                    else if (line.Equals("PART 1", StringComparison.OrdinalIgnoreCase))
                    {
                        section = Section.Program;
                        part = LadderPart.System;
                    }
                    else if (line.Length > 0)
                    {
                        var cols = line.Split(',');
                        // Rows beyond the preallocated MemoryMap are dropped. Within a row, extra
                        // columns and non-numeric cells leave the existing values in place; for
                        // example, "1900,x,40" on a three-column row sets only columns 0 and 2.
                        if (memRow < program.MemoryMap.Length)
                        {
                            var row = program.MemoryMap[memRow];
                            for (int c = 0; c < Math.Min(cols.Length, row.Length); c++)
                                if (int.TryParse(cols[c].Trim(), out var v)) row[c] = v;
                            memRow++;
                        }
                    }
                    break;

                case Section.Program:
                    if (line.Equals("PART 2", StringComparison.OrdinalIgnoreCase))
                    {
                        // Flushing first stores any unterminated system instructions as a final
                        // system rung, so they do not leak into the first user rung.
                        FlushRung(program, part, pending);
                        part = LadderPart.User;
                    }
                    else if (line.Equals("END", StringComparison.OrdinalIgnoreCase))
                    {
                        FlushRung(program, part, pending);
                        section = Section.Trailer;
                    }
                    else if (line.Length > 0 && !line.StartsWith("//"))
                    {
                        // Comment lines are skipped here too. Any unknown opcode or operand
                        // throws, which aborts the whole parse.
                        var ins = ParseInstruction(line, lineNo);
                        pending.Add(ins);
                        if (Opcodes.IsRungTerminator(ins.Opcode))
                            FlushRung(program, part, pending);
                    }
                    break;

                // Covers Trailer and the four block sections. Lines after END and before the first
                // block marker match no inner case and are discarded.
                default:
                    if (line.Equals("//ALARM1", StringComparison.OrdinalIgnoreCase)) section = Section.Alarm1;
                    else if (line.Equals("//ALARM2", StringComparison.OrdinalIgnoreCase)) section = Section.Alarm2;
                    else if (line.Equals("//MESSAGE1", StringComparison.OrdinalIgnoreCase)) section = Section.Message1;
                    else if (line.Equals("//MESSAGE2", StringComparison.OrdinalIgnoreCase)) section = Section.Message2;
                    else switch (section)
                    {
                        // Lines are kept untrimmed, blank ones included, so they can be written
                        // back unchanged.
                        case Section.Alarm1: program.Alarm1.Add(original); break;
                        case Section.Alarm2: program.Alarm2.Add(original); break;
                        case Section.Message1: program.Message1.Add(original); break;
                        case Section.Message2: program.Message2.Add(original); break;
                    }
                    break;
            }
        }

        // Collects instructions still pending when the text ends without END.
        FlushRung(program, part, pending);
        program.Reindex();

        // Trim the artificial empty entry produced by a trailing newline.
        if (section is Section.Alarm1 or Section.Alarm2 or Section.Message1 or Section.Message2)
        {
            // Only the block open at the end of the text can receive the empty element produced by
            // a final newline, so only that block loses its last entry, and only when the text
            // really ends with a newline.
            if (raw.Length > 0 && raw[^1].Length == 0)
            {
                var list = section == Section.Alarm1 ? program.Alarm1 : section == Section.Alarm2 ? program.Alarm2 : section == Section.Message1 ? program.Message1 : program.Message2;
                if (list.Count > 0) list.RemoveAt(list.Count - 1);
            }
        }
        return program;
    }

    public static Instruction ParseInstruction(string line, int lineNo = 0)
    {
        var trimmed = line.Trim();
        // The mnemonic is everything before the first space and the rest holds the comma-separated
        // operands: "OP a, b" gives mnemonic "OP" and the tokens "a" and "b". Empty tokens, such
        // as those from doubled commas, are skipped.
        int sp = trimmed.IndexOf(' ');
        string mnem = sp < 0 ? trimmed : trimmed[..sp];
        string rest = sp < 0 ? "" : trimmed[(sp + 1)..].Trim();

        if (!Opcodes.ByMnemonic.TryGetValue(mnem, out var op))
            throw new CioParseException($"Unknown opcode '{mnem}'", lineNo);

        var operands = new List<Operand>();
        if (rest.Length > 0)
        {
            foreach (var tok in rest.Split(',', StringSplitOptions.TrimEntries))
            {
                if (tok.Length == 0) continue;
                if (!Operand.TryParseCioToken(tok, out var o))
                    throw new CioParseException($"Invalid operand '{tok}'", lineNo);
                operands.Add(o);
            }
        }
        return new Instruction(op, operands, lineNo);
    }

    private static void FlushRung(CioProgram program, LadderPart part, List<Instruction> pending)
    {
        // An empty pending list makes no rung, so back-to-back flushes (a terminator followed by
        // "PART 2" or END) never add empty rungs.
        if (pending.Count == 0) return;
        var rung = new Rung { Part = part };
        rung.Instructions.AddRange(pending);
        program.RungsOf(part).Add(rung);
        // Rung received its own copy through AddRange, so clearing lets the same list be reused
        // for the next rung.
        pending.Clear();
    }

    private enum Section { Header, Memory, Program, Trailer, Alarm1, Alarm2, Message1, Message2 }
}
