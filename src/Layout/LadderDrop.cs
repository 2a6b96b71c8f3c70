using LadderEditor.Core.Models;
using System.Linq;

namespace LadderEditor.Core.Layout;

/// <summary>
/// Result of dropping a part: the index of the instruction to select after the edit,
/// and a line for the status bar.
/// </summary>
public sealed record DropResult(int InstructionIndex, string Message)
{
    /// <summary>A failed drop: nothing inserted, nothing to select.</summary>
    public static DropResult Fail(string message) => new(-1, message);

    /// <summary>True when an instruction was inserted (the selection moved to it).</summary>
    public bool Succeeded => InstructionIndex >= 0;
}

/// <summary>
/// Drop handling for toolbox parts and operands; every edit rewrites rung.Instructions in place and
/// reports the index to select.
/// </summary>
public static class LadderDrop
{
    /// <summary>True when the dragged part is a contact.</summary>
    public static bool IsContactPart(Opcode part) => Opcodes.IsContact(part);

    /// <summary>
    /// True when <paramref name="operand"/> may be assigned to <paramref name="instruction"/>:
    /// a relay onto a contact or output coil, a register onto a timer or counter.
    /// </summary>
    public static bool AcceptsOperand(Instruction instruction, Operand operand) =>
        operand.Kind switch
        {
            OperandKind.Relay => Opcodes.IsContact(instruction.Opcode) || instruction.Opcode
                is Opcode.Out or Opcode.Gstr or Opcode.Gout or Opcode.Pls or Opcode.Plf,
            OperandKind.Register => instruction.Opcode
                is Opcode.Tmr or Opcode.Cnt,
            _ => false,
        };

    /// <summary>
    /// Applies a relay or register drop. Dropped onto an existing contact or timer/counter block it
    /// is assigned there; onto empty space a relay becomes a new contact, while a register must land
    /// on a timer or counter. <paramref name="zone"/> is where the part landed relative to the target.
    /// </summary>
    /// <returns>Where the relay or register ended up and what was done.</returns>
    public static DropResult ApplyOperand(Rung rung, LadderGrid grid, Operand operand, int row, int col, DropZone zone)
    {
        // -1 means no contact, function block or output coil is under the pointer.
        int target = InstructionAt(grid, row, col);

        // A drop `On` an existing contact or timer/counter block assigns the operand there.
        if (zone == DropZone.On && target >= 0)
        {
            return AssignOperand(rung, target, operand);
        }

        // A register is only ever assigned to an existing instruction.
        if (operand.Kind != OperandKind.Relay)
        {
            // Off an exact On hit, a register still lands on whatever instruction is under the
            // pointer; with none, it fails without inserting anything.
            return target >= 0 ? AssignOperand(rung, target, operand)
                : DropResult.Fail("Drop a register on a timer or counter");
        }

        // A relay becomes a new contact where it landed.
        DropResult added = Apply(rung, grid, Opcode.Str, row, col,
            zone == DropZone.On ? DropZone.After : zone);
        if (!added.Succeeded)
        {
            return added;
        }

        // When the new contact rejects the operand, the contact stays inserted and the plain added
        // result is returned.
        if (!AssignOperand(rung, added.InstructionIndex, operand).Succeeded)
        {
            return added;
        }
        return added with { Message = $"{added.Message} ({operand.Display})" };
    }

    /// <summary>
    /// Index of an instruction a part can be added to relative to: a contact or function block in
    /// the cell, or its output coil at the far right — null padding belongs to neither.
    /// </summary>
    private static int InstructionAt(LadderGrid grid, int row, int col)
    {
        if (row < 0 || row >= grid.Height || col < 0 || col >= grid.Width)
        {
            return -1;
        }
        LadderCell cell = grid[row, col];
        // Pulse cells count here but not in PartAt, so pulse instructions can receive an operand
        // but are never anchors for new contacts.
        if (cell.Kind is CellKind.Contact or CellKind.Pulse or CellKind.Function && cell.InstructionIndex >= 0)
        {
            return cell.InstructionIndex;
        }
        if (col == grid.Width - 1)
        {
            // Only row 0 is checked in the coil column, since the output coil is drawn on the
            // first row.
            LadderCell coil = grid[0, col];
            return coil.Kind == CellKind.Coil ? coil.InstructionIndex : -1;
        }
        return -1;
    }

    /// <summary>Assigns an operand to the instruction at <paramref name="index"/>, replacing any existing one.</summary>
    public static DropResult AssignOperand(Rung rung, int index, Operand operand)
    {
        if (index < 0 || index >= rung.Instructions.Count)
        {
            return DropResult.Fail("Drop the address on a contact or coil");
        }
        Instruction target = rung.Instructions[index];
        if (!AcceptsOperand(target, operand))
        {
            return DropResult.Fail(
                (operand.Kind == OperandKind.Register ? "A register" : "A relay")
                + $" cannot be assigned to {Opcodes.ToMnemonic(target.Opcode)}");
        }
        Operand? previous = target.Primary;
        // The operand always goes in slot 0; other operands are kept.
        if (target.Operands.Count == 0)
        {
            target.Operands.Add(operand);
        }
        else
        {
            target.Operands[0] = operand;
        }
        string message = previous is null
            ? $"{operand.Display} assigned to {Opcodes.ToMnemonic(target.Opcode)}"
            : $"{previous.Display} replaced with {operand.Display}";
        return new DropResult(index, message);
    }

    /// <summary>
    /// Applies a toolbox part to a rung, mutating the rung in place.
    /// <para>
    /// <paramref name="part"/> may be a contact, a timer or counter block, a group move or an
    /// output coil.
    /// </para>
    /// </summary>
    /// <param name="row">Row under the drop, measured in instruction rows (<c>0</c>–<c>Height - 1</c>).</param>
    /// <param name="col">Grid column under the drop. Ignored for rung terminators.</param>
    /// <param name="zone">Where the part landed relative to the target.</param>
    /// <returns>Where the part ended up and what was done.</returns>
    public static DropResult Apply(Rung rung, LadderGrid grid, Opcode part, int row, int col, DropZone zone)
    {
        // Group moves are checked first, because on a group-move rung every other part is refused
        // below.
        if (part is Opcode.Gstr or Opcode.Gout)
        {
            return InsertGroupMove(rung);
        }

        if (GroupMove.IsGroupMoveRung(rung))
        {
            return DropResult.Fail("A GRP group move has no input conditions; use another rung.");
        }

        // Output coils are handled before the empty-rung check, so a coil can be set on a rung
        // with no contacts.
        if (Opcodes.IsRungTerminator(part))
        {
            return ReplaceOutput(rung, part);
        }

        // A rung without contacts takes the part as its first element.
        bool emptyRung = !rung.Instructions.Any(i => Opcodes.IsContact(i.Opcode) || i.Opcode == Opcode.Gstr);
        if (emptyRung)
        {
            return InsertFirst(rung, part);
        }

        col = Math.Clamp(col, 0, grid.Width - 1);
        // Height itself is allowed, one row past the grid, and means a drop below the last row; no
        // cell is read for it.
        row = Math.Clamp(row, 0, grid.Height);

        // A counter always goes before the output, together with its own reset contact.
        if (part == Opcode.Cnt)
        {
            // Counters ignore the drop position entirely.
            return InsertCounter(rung);
        }

        bool inverted = Opcodes.IsInverted(part);

        // -1 when there is no terminator; the inserting helpers then append at the end.
        int terminator = rung.Instructions.FindLastIndex(i => Opcodes.IsRungTerminator(i.Opcode));

        // The rung's output line is always the last column — drops into the coil column never
        // grow the rung to the right of it, they go before the output.
        if (col == grid.Width - 1)
        {
            return InsertBeforeTerminator(rung, terminator, part, inverted);
        }

        // A row equal to Height yields null here and falls through to the empty-space placement
        // below.
        LadderCell? cell = row < grid.Height ? grid[row, col] : null;

        // Dropped on an existing contact or function block.
        if (cell is { Kind: CellKind.Contact or CellKind.Function } && cell.InstructionIndex >= 0)
        {
            int index = cell.InstructionIndex;
            // A timer always goes in series after the target, whatever the zone.
            if (part == Opcode.Tmr)
            {
                return SeriesAfter(rung, index, new Instruction(Opcode.Tmr),
                    $"TMR added after {Describe(rung, index)}");
            }
            return zone switch
            {
                DropZone.Before => SeriesBefore(rung, index, inverted),
                DropZone.Below => Parallel(rung, index, inverted),
                _ => SeriesAfter(rung, index, Contact(Opcode.And, inverted),
                    $"Contact added after {Describe(rung, index)}"),
            };
        }

        // Dropped on empty space: in series after the contact ending the same column to the
        // left, falling back to a branch under the contact above.
        int leftPart = row < grid.Height ? NearestPartLeft(grid, row, col) : -1;
        // Only contacts and function blocks count as the part above; pulse cells are skipped.
        int abovePart = row > 0 ? PartAt(grid, row - 1, col) : -1;
        if (abovePart < 0 && row > 0)
        {
            // A wide block occupies its start column alone — a contact dropped just right of it
            // still reads as belonging below it.
            abovePart = NearestPartLeft(grid, row - 1, col);
        }
        if (part == Opcode.Tmr)
        {
            // A timer prefers the part to its left and falls back to the one above; with neither,
            // it goes before the output.
            int anchor = leftPart >= 0 ? leftPart : abovePart;
            if (anchor < 0)
            {
                return InsertBeforeTerminator(rung, terminator, part, inverted);
            }
            return SeriesAfter(rung, anchor, new Instruction(Opcode.Tmr),
                $"TMR added after {Describe(rung, anchor)}");
        }

        if (leftPart >= 0)
        {
            return SeriesAfter(rung, leftPart, Contact(Opcode.And, inverted),
                $"Contact added after {Describe(rung, leftPart)}");
        }
        if (abovePart >= 0)
        {
            return Parallel(rung, abovePart, inverted);
        }

        return DropResult.Fail("Drop the part on a contact, under a contact, or on the output");
    }

    /// <summary>Inserts a contact in series right after the instruction at <paramref name="target"/>.</summary>
    public static DropResult InsertContactAfter(Rung rung, int target, bool inverted)
    {
        // Only true contacts count here, unlike Apply, which also accepts GSTR as a contact.
        if (!rung.Instructions.Any(i => Opcodes.IsContact(i.Opcode)))
        {
            return InsertFirst(rung, inverted ? Opcode.StrNot : Opcode.Str);
        }
        int terminator = rung.Instructions.FindLastIndex(i => Opcodes.IsRungTerminator(i.Opcode));
        // An out-of-range target or a terminator means there is no place to anchor, so the contact
        // goes before the output.
        if (target < 0 || target >= rung.Instructions.Count || Opcodes.IsRungTerminator(rung.Instructions[target].Opcode))
        {
            return InsertBeforeTerminator(rung, terminator, Opcode.And, inverted);
        }
        // Step back to the nearest contact or mid-rung function.
        while (target > 0 && !Opcodes.IsContact(rung.Instructions[target].Opcode)
            && !Opcodes.IsMidRungFunction(rung.Instructions[target].Opcode))
        {
            target--;
        }
        return SeriesAfter(rung, target, Contact(Opcode.And, inverted), $"Contact added after {Describe(rung, target)}");
    }

    private static Instruction Contact(Opcode positional, bool inverted) =>
        new(inverted ? Opcodes.Invert(positional) : positional);

    private static DropResult InsertFirst(Rung rung, Opcode part)
    {
        int terminator = rung.Instructions.FindLastIndex(i => Opcodes.IsRungTerminator(i.Opcode));
        // The new instructions go before an existing terminator so the output stays last.
        int at = terminator < 0 ? rung.Instructions.Count : terminator;
        if (part == Opcode.Cnt)
        {
            // The two STRs give a counter its count input and its reset input, in that order.
            rung.Instructions.Insert(at, new Instruction(Opcode.Str));
            rung.Instructions.Insert(at + 1, new Instruction(Opcode.Str));
            rung.Instructions.Insert(at + 2, new Instruction(Opcode.Cnt));
            return new DropResult(at + 2, "CNT added — set its count and reset contacts");
        }
        if (part == Opcode.Tmr)
        {
            rung.Instructions.Insert(at, new Instruction(Opcode.Str));
            rung.Instructions.Insert(at + 1, new Instruction(Opcode.Tmr));
            return new DropResult(at + 1, "TMR added — set its input contact");
        }
        rung.Instructions.Insert(at, Contact(Opcode.Str, Opcodes.IsInverted(part)));
        return new DropResult(at, "Contact added");
    }

    /// <summary>Replaces the rung output coil, or appends one when the run has no terminator.</summary>
    private static DropResult ReplaceOutput(Rung rung, Opcode part)
    {
        int last = rung.Instructions.Count - 1;
        var coil = new Instruction(part);
        if (last >= 0 && Opcodes.IsRungTerminator(rung.Instructions[last].Opcode))
        {
            // The replacement keeps the old coil's SourceLine so it maps back to the same line.
            coil.SourceLine = rung.Instructions[last].SourceLine;
            rung.Instructions[last] = coil;
            return new DropResult(last, $"Output replaced with {Opcodes.ToMnemonic(part)}");
        }
        rung.Instructions.Add(coil);
        return new DropResult(rung.Instructions.Count - 1, $"{Opcodes.ToMnemonic(part)} output added");
    }

    /// <summary>
    /// Turns a rung into a whole-rung <c>GRP</c> move: replaces its unaddressed contacts with <c>GSTR</c>
    /// (carrying over any group already set on the output) and adds a terminating <c>GOUT</c>.
    /// A rung already shaped this way is left alone.
    /// </summary>
    public static DropResult InsertGroupMove(Rung rung)
    {
        if (GroupMove.IsGroupMoveRung(rung))
        {
            return new DropResult(0, "Rung is already a GRP group move");
        }
        // Only unaddressed contacts and terminators may be discarded; anything else makes the rung
        // unsuitable.
        if (rung.Instructions.Any(i => !Opcodes.IsRungTerminator(i.Opcode)
            && (!Opcodes.IsContact(i.Opcode) || i.Operands.Count != 0)))
        {
            return DropResult.Fail("GRP has no input conditions — drop it on an empty rung (insert a new rung first).");
        }

        var destination = rung.Instructions.LastOrDefault(i => Opcodes.IsRungTerminator(i.Opcode));
        rung.Instructions.Clear();
        rung.Instructions.Add(new Instruction(Opcode.Gstr));
        var gout = new Instruction(Opcode.Gout);
        // Only the destination group of an existing GOUT carries over; other outputs' operands are
        // dropped.
        if (destination is { Opcode: Opcode.Gout, Primary: not null })
        {
            gout.Operands.Add(destination.Primary!);
        }
        rung.Instructions.Add(gout);
        return new DropResult(0, "GRP group move added — set the source (GSTR) and destination (GOUT) groups");
    }

    /// <summary>
    /// Inserts a <c>CNT</c> before the rung's output, preceded by its reset contact.
    /// </summary>
    private static DropResult InsertCounter(Rung rung)
    {
        int terminator = rung.Instructions.FindLastIndex(i => Opcodes.IsRungTerminator(i.Opcode));
        int resetAt = terminator < 0 ? rung.Instructions.Count : terminator;
        // The STR opens a new series for the reset input, so CNT takes the existing logic as count
        // input and this STR as reset.
        rung.Instructions.Insert(resetAt, new Instruction(Opcode.Str));
        rung.Instructions.Insert(resetAt + 1, new Instruction(Opcode.Cnt));
        return new DropResult(resetAt + 1, "CNT added — set the reset contact on the lower row");
    }

    /// <summary>Places the added instruction before the rung terminator (OUT / SET / RST).</summary>
    private static DropResult InsertBeforeTerminator(Rung rung, int terminator, Opcode part, bool inverted)
    {
        int at = terminator < 0 ? rung.Instructions.Count : terminator;
        var added = part == Opcode.Tmr ? new Instruction(Opcode.Tmr) : Contact(Opcode.And, inverted);
        rung.Instructions.Insert(at, added);
        string kind = part == Opcode.Tmr ? "TMR" : "Contact";
        return new DropResult(at, $"{kind} added before output");
    }

    /// <summary>
    /// Inserts <paramref name="added"/> in series right after instruction <paramref name="target"/>.
    /// An OR contact becomes the start of its own series, which is then closed with <c>ORSTR</c>.
    /// </summary>
    private static DropResult SeriesAfter(Rung rung, int target, Instruction added, string message)
    {
        Instruction last = rung.Instructions[target];
        // An OR cannot be followed in series directly: it becomes the STR of its own series, and
        // ORSTR merges that series back.
        if (last.Opcode is Opcode.Or or Opcode.OrNot)
        {
            last.Opcode = last.Opcode == Opcode.OrNot ? Opcode.StrNot : Opcode.Str;
            rung.Instructions.Insert(target + 1, added);
            rung.Instructions.Insert(target + 2, new Instruction(Opcode.OrStr));
            return new DropResult(target + 1, message);
        }
        rung.Instructions.Insert(target + 1, added);
        return new DropResult(target + 1, message);
    }

    /// <summary>
    /// Inserts a contact immediately before instruction <paramref name="target"/>.
    /// A leading <c>STR</c>/<c>STR NOT</c> or <c>OR</c>/<c>OR NOT</c> hands its lead to the dropped
    /// contact and continues in series as <c>AND</c>/<c>AND NOT</c>; an OR also gets its branch
    /// closed with <c>ORSTR</c>.
    /// </summary>
    private static DropResult SeriesBefore(Rung rung, int target, bool inverted)
    {
        Instruction first = rung.Instructions[target];
        string message = $"Contact added before {Describe(rung, target)}";
        switch (first.Opcode)
        {
            case Opcode.Str or Opcode.StrNot:
                // The dropped contact takes over the STR lead, and the former leader continues it
                // as AND.
                first.Opcode = first.Opcode == Opcode.StrNot ? Opcode.AndNot : Opcode.And;
                rung.Instructions.Insert(target, Contact(Opcode.Str, inverted));
                return new DropResult(target, message);
            case Opcode.Or or Opcode.OrNot:
                first.Opcode = first.Opcode == Opcode.OrNot ? Opcode.AndNot : Opcode.And;
                rung.Instructions.Insert(target, Contact(Opcode.Str, inverted));
                // The ORSTR goes after the former OR, now at target + 1, closing the new series at
                // target..target+1.
                rung.Instructions.Insert(target + 2, new Instruction(Opcode.OrStr));
                return new DropResult(target, message);
            case Opcode.Gstr:
                // A group move has no input conditions — append in series after the source.
                rung.Instructions.Insert(target + 1, Contact(Opcode.And, inverted));
                return new DropResult(target + 1, $"Contact added after {Describe(rung, target)}");
            default:
                rung.Instructions.Insert(target, Contact(Opcode.And, inverted));
                return new DropResult(target, message);
        }
    }

    /// <summary>Branches a new contact in parallel below instruction <paramref name="target"/>.</summary>
    private static DropResult Parallel(Rung rung, int target, bool inverted)
    {
        Opcode opcode = rung.Instructions[target].Opcode;
        // Timers and counters are refused here, before Around, which would reject them anyway as
        // non-contacts.
        if (opcode is Opcode.Tmr or Opcode.Cnt)
        {
            return DropResult.Fail("Drop the branch on a contact, not on a function block");
        }
        int end = LadderBranch.Around(rung, target, target);
        if (end < 0)
        {
            return DropResult.Fail($"Cannot branch around {Describe(rung, target)}");
        }
        if (inverted)
        {
            // Around always inserts a non-inverted OR or STR, so inversion is applied afterwards.
            rung.Instructions[end].Opcode = Opcodes.Invert(rung.Instructions[end].Opcode);
        }
        return new DropResult(end, $"Branch added around {Describe(rung, target)}");
    }

    /// <summary>Contact or function index in a grid cell, or -1 for anything else.</summary>
    private static int PartAt(LadderGrid grid, int row, int col)
    {
        if (row < 0 || row >= grid.Height || col < 0 || col >= grid.Width)
        {
            return -1;
        }
        LadderCell cell = grid[row, col];
        return cell.Kind is CellKind.Contact or CellKind.Function ? cell.InstructionIndex : -1;
    }

    /// <summary>
    /// Nearest contact or function block at or left of <paramref name="col"/> on the
    /// given row, never looking at the output column.
    /// </summary>
    private static int NearestPartLeft(LadderGrid grid, int row, int col)
    {
        // The start is capped at Width - 2 so the coil column is never searched.
        for (int c = Math.Min(col, grid.Width - 2); c >= 0; c--)
        {
            int index = PartAt(grid, row, c);
            if (index >= 0)
            {
                return index;
            }
        }
        return -1;
    }

    private static string Describe(Rung rung, int index)
    {
        Instruction instruction = rung.Instructions[index];
        // An addressed instruction is named by its operand, otherwise by its mnemonic.
        return instruction.Primary?.Display ?? Opcodes.ToMnemonic(instruction.Opcode);
    }

}
