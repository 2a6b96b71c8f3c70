/*
 * Locates instructions in a program's rungs and reports each match as a SearchHit carrying its
 * part, rung index, instruction index, instruction and reason. Find either resolves a number to a
 * listing line or rung, or tests every instruction against the query through Matches. Matches can
 * also consult the program's name tables. CrossReference and FindOutRung scan rungs independently.
 * All members are static and no state is kept between calls.
 */
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Search;

/// <summary>One search result.</summary>
public sealed class SearchHit
{
    public LadderPart Part { get; init; }

    public int RungIndex { get; init; }

    /// <summary>Index of the matching instruction, or 0 for a whole-rung hit.</summary>
    public int InstructionIndex { get; init; }

    public Instruction Instruction { get; init; }

    /// <summary>Why this rung matched, e.g. "Y0" or "text".</summary>
    public string Reason { get; init; } = "";
}

/// <summary>
/// Instruction, operand and name search over a program's rungs, including
/// out coil and line number searches.
/// </summary>
public static class LadderSearch
{
    /// <summary>
    /// Searches by text, addresses by their names, and (for
    /// <see cref="SearchMode.LineNumber"/>) resolves "line" to a rung number
    /// or to the rung containing a listing line.
    /// </summary>
    public static IReadOnlyList<SearchHit> Find(
        CioProgram program, string query, SearchMode mode = SearchMode.Any)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<SearchHit>();
        }

        query = query.Trim();

        // A query that is not an integer falls through to the normal text search, even in
        // LineNumber mode.
        if (mode == SearchMode.LineNumber && int.TryParse(query, out var lineNumber))
        {
            return FindLine(program, lineNumber);
        }

        // The parse result is not checked; Matches uses the operand only when it is non-null.
        Operand.TryParse(query, out var operand);
        var hits = new List<SearchHit>();

        foreach (var rung in program.AllRungs)
        {
            for (var i = 0; i < rung.Instructions.Count; i++)
            {
                var instruction = rung.Instructions[i];
                // OutCoil mode filters instructions before matching, while every other mode tests
                // all instructions.
                if (mode == SearchMode.OutCoil && instruction.Opcode != Opcode.Out)
                {
                    continue;
                }

                if (Matches(program, instruction, query, operand))
                {
                    hits.Add(new SearchHit
                    {
                        Part = rung.Part,
                        RungIndex = rung.Index,
                        InstructionIndex = i,
                        Instruction = instruction,
                        Reason = instruction.ToMnemonic(),
                    });
                }
            }
        }

        return hits;
    }

    /// <summary>
    /// Every instruction that uses <paramref name="operand"/> (cross-reference search).
    /// </summary>
    public static IReadOnlyList<SearchHit> CrossReference(CioProgram program, Operand operand)
    {
        var hits = new List<SearchHit>();
        foreach (var rung in program.AllRungs)
        {
            for (var i = 0; i < rung.Instructions.Count; i++)
            {
                var instruction = rung.Instructions[i];
                // Plain Equals is used here, so the relay/constant equivalence in SameAddress does
                // not widen cross-reference results.
                if (instruction.Operands.Any(o => o.Equals(operand)))
                {
                    hits.Add(new SearchHit
                    {
                        Part = rung.Part,
                        RungIndex = rung.Index,
                        InstructionIndex = i,
                        Instruction = instruction,
                        Reason = instruction.ToMnemonic(),
                    });
                }
            }
        }

        return hits;
    }

    /// <summary>Rung containing the final out coil for a relay number.</summary>
    public static int? FindOutRung(CioProgram program, int relayNumber)
    {
        foreach (var rung in program.AllRungs)
        {
            // Only the last Out instruction of each rung is considered, and rungs without one
            // yield a null primary and are skipped. The first matching rung in AllRungs order
            // wins, and its own Index is returned.
            var primary = rung.Instructions.LastOrDefault(i => i.Opcode == Opcode.Out)?.Primary;
            if (primary is { Kind: OperandKind.Relay } && primary.Value == relayNumber)
            {
                return rung.Index;
            }
        }

        return null;
    }

    private static IReadOnlyList<SearchHit> FindLine(CioProgram program, int line)
    {
        foreach (var rung in program.AllRungs)
        {
            for (var i = 0; i < rung.Instructions.Count; i++)
            {
                // The first instruction whose SourceLine equals the number wins, so at most one
                // hit is returned.
                if (rung.Instructions[i].SourceLine == line)
                {
                    return new[]
                    {
                        new SearchHit
                        {
                            Part = rung.Part,
                            RungIndex = rung.Index,
                            InstructionIndex = i,
                            Instruction = rung.Instructions[i],
                            Reason = "Line " + line,
                        },
                    };
                }
            }
        }

        // With no listing line matched, the number is read as a 1-based position in AllRungs
        // order: for example, 3 selects rungList[2] and reports "Rung 3" with that rung's own
        // Index.
        if (line > 0)
        {
            var rungList = program.AllRungs.ToList();
            if (line <= rungList.Count)
            {
                var rung = rungList[line - 1];
                return new[]
                {
                    new SearchHit
                    {
                        Part = rung.Part,
                        RungIndex = rung.Index,
                        InstructionIndex = 0,
                        Instruction = rung.Instructions[0],
                        Reason = "Rung " + line,
                    },
                };
            }
        }

        return Array.Empty<SearchHit>();
    }

    private static bool Matches(
        CioProgram program, Instruction instruction, string query, Operand? operand)
    {
        // Tests run from cheapest to broadest, and the first one that succeeds returns true. The
        // first test is a case-insensitive substring of the mnemonic, so "y0" matches "OUT Y0".
        if (instruction.ToMnemonic().Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Address equality is tried only when the query parsed as an operand.
        if (operand is not null && instruction.Operands.Any(o => SameAddress(o, operand)))
        {
            return true;
        }

        foreach (var element in instruction.Operands)
        {
            // A substring of the raw value matches, so the query "1" also hits the values 10 and
            // 21.
            if (element.Display.Contains(query, StringComparison.OrdinalIgnoreCase)
                || element.Value.ToString().Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Only Relay and Register operands have name-table lookups; other kinds skip the name
            // checks.
            var name = element.Kind switch
            {
                OperandKind.Relay => program.Names.FindRelay(element.Value),
                OperandKind.Register => program.Names.FindRegister(element.Value),
                _ => null,
            };

            if (name is not null
                && (Contains(name.Display, query)
                    || Contains(name.ShortName, query)
                    || Contains(name.LongName, query)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Exact equality is tried first, and otherwise the kind-insensitive relay/constant comparison
    /// applies.
    /// </summary>
    private static bool SameAddress(Operand left, Operand right)
    {
        if (left.Equals(right))
        {
            return true;
        }

        // Relay and constant operands with the same value count as the same address.
        return left.Value == right.Value
               && left.Kind is OperandKind.Relay or OperandKind.Constant
               && right.Kind is OperandKind.Relay or OperandKind.Constant;
    }

    /// <summary>
    /// Null or empty names never match, so a name with only some of its fields filled can still
    /// match on the others.
    /// </summary>
    private static bool Contains(string? text, string query)
        => !string.IsNullOrEmpty(text)
           && text.Contains(query, StringComparison.OrdinalIgnoreCase);
}
