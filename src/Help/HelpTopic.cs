/*
 * Immutable records describe one help entry. A topic holds its text, optional sections, tables and
 * operand lists, and two optional delegates that take a controller family and return either
 * whether the topic applies or an extra note. Tables are made of rows of string cells, and each
 * section pairs a heading with paragraphs and bullets.
 */
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Help;

public sealed record HelpTopic
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Category { get; init; }
    public IReadOnlyList<string> Mnemonics { get; init; } = Array.Empty<string>();
    public IReadOnlyList<Opcode> Opcodes { get; init; } = Array.Empty<Opcode>();
    public string Format { get; init; } = "";
    public string Steps { get; init; } = "";
    public required string Summary { get; init; }
    public IReadOnlyList<string> Description { get; init; } = Array.Empty<string>();
    public IReadOnlyList<HelpSection> Sections { get; init; } = Array.Empty<HelpSection>();
    public IReadOnlyList<HelpTable> Tables { get; init; } = Array.Empty<HelpTable>();
    public IReadOnlyList<HelpOperand> Operands { get; init; } = Array.Empty<HelpOperand>();
    public string Flags { get; init; } = "";
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Example { get; init; } = Array.Empty<string>();
    public string? SignalApplication { get; init; }
    public Func<ControllerFamily, bool>? AppliesTo { get; init; }
    public Func<ControllerFamily, string>? FamilyNote { get; init; }
    public string ManualReference { get; init; } = "";
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Related { get; init; } = Array.Empty<string>();
    /// <summary>
    /// True when the topic lists at least one opcode or mnemonic; for example, empty Opcodes with
    /// one mnemonic still gives true.
    /// </summary>
    public bool IsInstruction => Opcodes.Count > 0 || Mnemonics.Count > 0;
}

public sealed record HelpTableRow(IReadOnlyList<string> Cells)
{
    /// <summary>
    /// The cast makes the call bind to the primary constructor instead of back to this params
    /// overload.
    /// </summary>
    public HelpTableRow(params string[] cells) : this((IReadOnlyList<string>)cells) { }
}

public sealed record HelpTable(string Heading, IReadOnlyList<string> Columns, IReadOnlyList<HelpTableRow> Rows);

public sealed record HelpSection(
    string Heading,
    IReadOnlyList<string> Paragraphs,
    IReadOnlyList<string> Bullets)
{
    /// <summary>
    /// Sections built this way get an empty, non-null Bullets list.
    /// </summary>
    public HelpSection(string heading, params string[] paragraphs)
        : this(heading, paragraphs, Array.Empty<string>())
    {
    }
}
