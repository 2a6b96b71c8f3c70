/*
 * Flattens the ladder program, the name table and the IO name data into ordered row lists, and
 * serialises a CioProgram back into the bytes of those three files. Each byte-array overload
 * decodes and parses its input, then delegates to the model overload. Each Emit method runs the
 * matching writer and encodes the text with an encoding chosen from the source encoding and the
 * text. EmitNam may set the program's Names.Type.
 */
using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;

namespace LadderEditor.Core.Versioning;

/// <summary>
/// Projections of the three cell files into comparable rows, and the writing
/// of those files from a program. The inputs are already-loaded byte arrays;
/// no folder is read here.
/// </summary>
public static class FileProjections
{
    public static IReadOnlyList<CioRungProjection> CioRungs(byte[] bytes)
        => CioRungs(CioParser.Parse(TextEncoding.Decode(bytes)));

    /// <summary>
    /// System rungs come before user rungs, and each part numbers its rungs from 0. The part label
    /// is therefore needed to tell two rungs with the same index apart.
    /// </summary>
    public static IReadOnlyList<CioRungProjection> CioRungs(CioProgram program)
    {
        var rows = new List<CioRungProjection>();
        AddPart(rows, "SYSTEM", program.SystemRungs);
        AddPart(rows, "USER", program.UserRungs);
        return rows;
    }

    /// <summary>
    /// Complete logical mnemonic for one rung. This intentionally does not
    /// include generated PLC addresses, comments, or other item metadata.
    /// Multi-instruction rungs retain textual order so block/branch changes
    /// participate in file comparison.
    /// </summary>
    public static string RungMnemonic(Rung rung) => string.Join("\n", rung.Instructions.Select(i => i.ToMnemonic()));

    public static IReadOnlyList<NamLabelProjection> NamLabels(byte[] bytes)
        => NamLabels(NamParser.Parse(TextEncoding.Decode(bytes)));

    public static IReadOnlyList<NamLabelProjection> NamLabels(NameTable table)
    {
        var rows = new List<NamLabelProjection>();
        // Sorting by key makes the row order independent of dictionary order, and entries without
        // text are dropped. For registers, key 7 becomes "M007".
        foreach (var (key, entry) in table.Relays.OrderBy(p => p.Key))
            if (entry.HasText) rows.Add(new(CellFileKinds.FormatRelay(key), entry.ShortName ?? "", entry.LongName ?? ""));
        foreach (var (key, entry) in table.Registers.OrderBy(p => p.Key))
            if (entry.HasText) rows.Add(new("M" + key.ToString("D3"), entry.ShortName ?? "", entry.LongName ?? ""));
        return rows;
    }

    public static IReadOnlyList<IonameSlotProjection> IonameSlots(byte[] bytes)
        => IonameSlots(IoNameDatParser.ParseDocument(TextEncoding.Decode(bytes)));

    public static IReadOnlyList<IonameSlotProjection> IonameSlots(IoNameDatDocument document)
    {
        var rows = new List<IonameSlotProjection>();
        AddSection(rows, "IN", document.In, 0);
        AddSection(rows, "OUT", document.Out, 1);
        return rows;
    }

    /// <summary>
    /// Any section other than "OUT" (case-insensitive) is treated as the input area. The zero-based
    /// slot becomes a one-based point, matching the addresses AddSection produces.
    /// </summary>
    public static string SlotAddr(string section, int slot)
        => CellFileKinds.FormatRelay(IoClass.PointToRelay(section.Equals("OUT", StringComparison.OrdinalIgnoreCase) ? 1 : 0, slot + 1));

    public static WorkingFileBytes EmitCio(CioProgram program)
    {
        program.Reindex();
        var text = CioWriter.Write(program);
        return new(CellFileKind.Cio, LadderProjectFileNames.Cio, TextEncoding.GetBytes(text, TextEncoding.ForSaving(program.SourceEncoding, text)));
    }

    public static WorkingFileBytes EmitNam(CioProgram program)
    {
        // This writes back to the caller's name table. Example: Cioap "ARC" gives "ARC"; a blank
        // Cioap with Name "USER" falls through to "APPLICATION".
        if (string.IsNullOrWhiteSpace(program.Names.Type))
            program.Names.Type = FirstNonEmpty(program.Cioap, program.Name, "APPLICATION");
        var text = NamWriter.Write(program.Names);
        // As for the other two files, the source encoding is kept when it can hold the text.
        return new(CellFileKind.Nam, LadderProjectFileNames.Nam(program), TextEncoding.GetBytes(text, TextEncoding.ForSaving(program.Names.SourceEncoding, text)));
    }

    public static WorkingFileBytes EmitIoname(CioProgram program, IoNameDatDocument? dat)
    {
        // Only a non-null document with IsExFile false is reused; otherwise a new empty document
        // is built.
        var document = dat?.IsExFile == false ? dat : IoNameDatDocument.CreateEmpty();
        document.SyncUserIoFromNameTable(program.Names);
        var text = IoNameDatWriter.Write(document);
        return new(CellFileKind.Ioname, LadderProjectFileNames.Ioname, TextEncoding.GetBytes(text, TextEncoding.ForSaving(document.SourceEncoding, text)));
    }

    public static IReadOnlyList<WorkingFileBytes> EmitAll(CioProgram program, IoNameDatDocument? dat)
        => [EmitCio(program), EmitIoname(program, dat), EmitNam(program)];

    private static void AddPart(List<CioRungProjection> rows, string part, IEnumerable<Rung> rungs)
    {
        var i = 0;
        // The index restarts at 0 for each part.
        foreach (var rung in rungs) rows.Add(new(part, i++, RungMnemonic(rung)));
    }

    private static void AddSection(List<IonameSlotProjection> rows, string section, IReadOnlyList<string> names, int area)
    {
        for (var slot = 0; slot < names.Count; slot++)
        {
            // Null slot names become empty strings. Area 0 is used for inputs and 1 for outputs.
            var value = names[slot] ?? "";
            rows.Add(new(section, slot, CellFileKinds.FormatRelay(IoClass.PointToRelay(area, slot + 1)), value));
        }
    }

    /// <summary>
    /// Skips blank values and "USER", and returns the first remaining value trimmed.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value) && !value.Equals("USER", StringComparison.OrdinalIgnoreCase))
                return value.Trim();
        return "APPLICATION";
    }
}

public static class LadderProjectFileNames
{
    public const string Cio = "CIOPRG.LST";
    public const string Ioname = "IONAME.DAT";

    public static string Nam(CioProgram program)
        => Documents.LadderProject.ApplicationNamFileName(program);
}
