/*
 * Turns a rung's instruction list into a LadderGrid by running it as a stack program. Load
 * instructions push one-cell networks, AND/OR-style instructions combine the stack top in series
 * or in parallel, and TMR/CNT blocks attach to what is already stacked. Build places the finished
 * network's nodes into the grid, then puts the rung's last terminator in an extra rightmost column
 * on row 0. Parallel joins draw numbered left and right buses that LadderPower uses to move power
 * between rows. A final pass fills horizontal gaps between symbols on each row.
 */
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Layout;

/// <summary>
/// Flattens Xinje's ldStr/ldStrNot/and/or/andStr/orStr/andStrPul MNEMONIC into a simulated
/// ladder network. Parallel branches produce bus arrays; each bus segment calculates one ORS/ANDS
/// operator, so nesting remains representable.
/// </summary>
public static class MnemonicToGrid
{
    public static LadderGrid Build(Rung rung)
    {
        var network = BuildNetwork(rung);
        // LastOrDefault yields a null Instruction when the rung has no terminator, and then the
        // output cell stays unfilled.
        var terminator = rung.Instructions
            .Select((ins, idx) => (Instruction: ins, Index: idx))
            .LastOrDefault(t => Opcodes.IsRungTerminator(t.Instruction.Opcode));

        // One column beyond the network is reserved for the output, so a network 3 wide and 2 high
        // gives 4 columns and 2 rows, and an empty network still gives 2 columns.
        var cols = Math.Max(network.Width, 1) + 1;
        var rows = Math.Max(network.Height, 1);

        var grid = new LadderGrid(rung, cols, rows);
        foreach (var placed in network.Nodes)
        {
            // Only nodes inside the network's width are placed, so the output column stays free
            // for the terminator.
            if (placed.Row >= 0 && placed.Col >= 0 && placed.Row < rows && placed.Col < network.Width)
                Place(grid[placed.Row, placed.Col], placed);
        }

        var mainOut = grid[0, cols - 1];
        if (terminator.Instruction != null)
        {
            // Coil-like terminators draw as coils and all others as function blocks.
            mainOut.Kind = Opcodes.IsCoilLike(terminator.Instruction.Opcode) ? CellKind.Coil : CellKind.Function;
            mainOut.Instruction = terminator.Instruction;
            mainOut.Operand = terminator.Instruction.Primary;
            mainOut.InstructionIndex = terminator.Index;
            mainOut.Caption = terminator.Instruction.ToMnemonic();
            mainOut.WireH = true;

            // A GOUT preceded by its matching GSTR shows as one GRP block with the GSTR as
            // companion. BuildNetwork skips that GSTR, so it appears only here.
            if (terminator.Instruction.Opcode == Opcode.Gout && GroupMove.IsPair(rung.Instructions, terminator.Index - 1))
            {
                mainOut.Kind = CellKind.Function;
                mainOut.Caption = "GRP";
                mainOut.Companion = rung.Instructions[terminator.Index - 1];
                mainOut.CompanionIndex = terminator.Index - 1;
            }
        }

        return grid;
    }

    /// <summary>
    /// Each rung is built on its own, and bus ids restart because every build creates its own
    /// LayoutContext.
    /// </summary>
    public static IReadOnlyList<LadderGrid> BuildAll(IEnumerable<Rung> rungs) => rungs.Select(Build).ToList();

    private static void Place(LadderCell cell, PlacedNode node)
    {
        // Bus flags are OR-ed, so nodes landing on one cell add up. When ids differ, the node
        // placed last wins; for nested parallels that is the enclosing bus, which Parallel appends
        // after its branches.
        cell.BusLeft |= node.BusLeft;
        cell.BusRight |= node.BusRight;
        if (node.BusLeft && node.BusId != 0) cell.BusLeftId = node.BusId;
        if (node.BusRight && node.BusId != 0) cell.BusRightId = node.BusId;
        switch (node.Kind)
        {
            // A symbol overwrites the cell and always carries a horizontal wire. Inverted comes
            // from the opcode, so NOT contacts conduct while their bit is off.
            case CellKind.Contact or CellKind.Coil or CellKind.Function:
                cell.Kind = node.Kind;
                cell.Instruction = node.Instruction;
                cell.InstructionIndex = node.InstructionIndex;
                cell.Operand = node.Instruction?.Primary;
                cell.Inverted = node.Instruction != null && Opcodes.IsInverted(node.Instruction.Opcode);
                cell.Caption = node.Instruction?.ToMnemonic() ?? "";
                cell.FunctionSpanRows = node.FunctionSpanRows;
                cell.FunctionSecondaryRow = node.FunctionSecondaryRow;
                cell.WireH = true;
                break;
            case CellKind.WireH:
                cell.WireH = true;
                if (cell.Kind == CellKind.Empty) cell.Kind = CellKind.WireH;
                break;
            // Vertical wires and junctions only fill an empty cell and never replace a symbol or
            // wire already there.
            case CellKind.WireV or CellKind.Junction:
                if (cell.Kind == CellKind.Empty) cell.Kind = node.Kind;
                break;
        }
    }

    /// <summary>
    /// Each stack entry is a finished sub-network, and the top is the most recently built block,
    /// which is what ORS/ANDS and CNT combine.
    /// </summary>
    private static Network BuildNetwork(Rung rung)
    {
        var state = new LayoutContext();
        var stack = new Stack<Network>();

        for (var index = 0; index < rung.Instructions.Count; index++)
        {
            var instruction = rung.Instructions[index];
            switch (instruction.Opcode)
            {
                case Opcode.Gout:
                    continue; // group output is placed as the rung's output cell
                case Opcode.Sub:
                    continue;
                case Opcode.Pls or Opcode.Plf:
                    continue; // edge pulses are not ladder-contact conditions
                case Opcode.Add or Opcode.Mul or Opcode.Div or Opcode.Mod or Opcode.Bin or Opcode.Bcd
                    or Opcode.Mov or Opcode.Wand or Opcode.Wor or Opcode.Wxor or Opcode.Wnot
                    or Opcode.Shl or Opcode.Shr or Opcode.Rol or Opcode.Ror or Opcode.Cmp:
                    continue; // arithmetic and bit expressions remain in the instruction text
                case Opcode.Gstr when GroupMove.IsPair(rung.Instructions, index):
                    continue; // sibling of GOUT; real GRP instruction is one MOVE packet
                case Opcode.Gstr or Opcode.Str or Opcode.StrNot:
                    stack.Push(Symbol(instruction, index, CellKind.Contact));
                    break;
                case Opcode.And or Opcode.AndNot:
                    // AND with nothing stacked starts a new block instead of failing; OR below
                    // does the same.
                    if (stack.Count == 0)
                        stack.Push(Symbol(instruction, index, CellKind.Contact));
                    else
                        stack.Push(Series(stack.Pop(), Symbol(instruction, index, CellKind.Contact)));
                    break;
                case Opcode.Or or Opcode.OrNot:
                    if (stack.Count == 0)
                        stack.Push(Symbol(instruction, index, CellKind.Contact));
                    else
                        stack.Push(Parallel(stack.Pop(), Symbol(instruction, index, CellKind.Contact), state));
                    break;
                case Opcode.OrStr:
                    // ORS or ANDS with fewer than two blocks is ignored and leaves the stack
                    // unchanged.
                    if (stack.Count < 2)
                        continue;
                    // Pop order matters: the later block goes below for ORS and to the right for
                    // ANDS.
                    var orRight = stack.Pop();
                    var orLeft = stack.Pop();
                    stack.Push(Parallel(orLeft, orRight, state));
                    break;
                case Opcode.AndStr:
                    if (stack.Count < 2)
                        continue;
                    var andRight = stack.Pop();
                    var andLeft = stack.Pop();
                    stack.Push(Series(andLeft, andRight));
                    break;
                case Opcode.Tmr:
                    if (stack.Count == 0)
                        stack.Push(Symbol(instruction, index, CellKind.Function));
                    else
                        stack.Push(Series(stack.Pop(), Symbol(instruction, index, CellKind.Function)));
                    break;
                case Opcode.Cnt:
                    // With two or more blocks, the top one is the reset condition and the one
                    // beneath it the count condition. Loading A, then B, then CNT makes A the
                    // count input and B the reset input. With only one block, the counter simply
                    // follows it in series.
                    if (stack.Count >= 2)
                    {
                        var reset = stack.Pop();
                        var count = stack.Pop();
                        stack.Push(Counter(count, reset, instruction, index));
                    }
                    else if (stack.Count == 1)
                    {
                        stack.Push(Series(stack.Pop(), Symbol(instruction, index, CellKind.Function)));
                    }
                    else
                    {
                        stack.Push(Symbol(instruction, index, CellKind.Function));
                    }
                    break;
                default:
                    continue;
            }
        }

        if (stack.Count == 0)
        {
            // Terminator-only or empty rung: simple power rail to the end.
            return new Network
            {
                Width = 1,
                Height = 1,
                Nodes = { new PlacedNode { Kind = CellKind.WireH, Row = 0, Col = 0 } }
            };
        }

        // Leftover blocks are stacked vertically before the row wires are filled, so the filling
        // sees the final layout.
        var result = Unjoined(stack);
        FillRowWires(result);
        return result;
    }

    /// <summary>
    /// Branches left on the stack without a joining operator are stacked below each other;
    /// no ORS operator is invented for them.
    /// </summary>
    private static Network Unjoined(Stack<Network> stack)
    {
        // The last block built goes on row 0, the row that feeds the output cell, and the stack
        // enumerates the rest from newest to oldest below it. Blocks A then B leave B on row 0
        // with A beneath.
        var first = stack.Pop();
        if (stack.Count == 0)
            return first;

        // Every branch is padded to the widest one, so their row-0 wires reach the same right
        // edge.
        var width = Math.Max(first.Width, stack.Max(n => n.Width));
        var result = new Network { Width = width, Height = first.Height };
        result.Nodes.AddRange(PadWidth(first, width).Nodes);
        foreach (var branch in stack)
        {
            result.Nodes.AddRange(PadWidth(branch, width).CloneShifted(0, result.Height).Nodes);
            result.Height += branch.Height;
        }

        return result;
    }

    /// <summary>
    /// Each row is split at its SeriesBreak columns and each piece is wired separately, so a break
    /// column never gets filler. Width 5 with a break at 2 fills columns 0–1 and 3–4 as separate
    /// runs.
    /// </summary>
    private static void FillRowWires(Network network)
    {
        var breaks = new HashSet<int>();
        for (var row = 0; row < network.Height; row++)
        {
            breaks.Clear();
            foreach (var node in network.Nodes)
                if (node.Row == row && node.SeriesBreak)
                    breaks.Add(node.Col);

            var runStart = 0;
            while (runStart < network.Width)
            {
                var runEnd = network.Width;
                foreach (var splitAt in breaks)
                    if (splitAt >= runStart && splitAt < runEnd)
                        runEnd = splitAt;

                FillRowSegment(network, row, runStart, runEnd);
                runStart = runEnd + 1;
            }
        }
    }

    /// <summary>
    /// Wires the gap between the leftmost and rightmost wire, junction, contact or function in
    /// [start, end). Coils and vertical wires don't mark the span, and a run with fewer than two
    /// such columns is left alone.
    /// </summary>
    private static void FillRowSegment(Network network, int row, int start, int end)
    {
        var first = -1;
        var last = -1;
        foreach (var node in network.Nodes)
        {
            if (node.Row != row || node.Col < start || node.Col >= end)
                continue;

            if (node.Kind is CellKind.WireH or CellKind.Junction or CellKind.Contact or CellKind.Function)
            {
                if (first < 0 || node.Col < first) first = node.Col;
                if (node.Col > last) last = node.Col;
            }
        }

        if (first < 0 || last <= first)
            return;

        for (var col = first + 1; col < last; col++)
        {
            // Existing horizontal carriers are kept; only positions without one get a new WireH
            // node.
            if (!RowHasPowerAt(network, row, col))
                network.Nodes.Add(new PlacedNode { Row = row, Col = col, Kind = CellKind.WireH });
        }
    }

    private static Network Symbol(Instruction instruction, int index, CellKind kind) => new()
    {
        Width = 1,
        Height = 1,
        Nodes = { new PlacedNode { Row = 0, Col = 0, Kind = kind, Instruction = instruction, InstructionIndex = index } }
    };

    /// <summary>
    /// Stacks the count network above the reset network and adds one function node to their right
    /// on row 0 that spans both. A count of height 1 and a reset of height 2 give a 3-row block
    /// with FunctionSecondaryRow 1, which LadderPower reads as the reset input.
    /// </summary>
    private static Network Counter(Network count, Network reset, Instruction instruction, int instructionIndex)
    {
        var dataWidth = Math.Max(count.Width, reset.Width);
        var resetOffset = count.Height;
        var network = new Network { Width = dataWidth + 1, Height = count.Height + reset.Height };
        network.Nodes.AddRange(PadWidth(count, dataWidth).Nodes);
        network.Nodes.AddRange(PadWidth(reset, dataWidth).CloneShifted(0, resetOffset).Nodes);
        network.Nodes.Add(new PlacedNode
        {
            Row = 0,
            Col = dataWidth,
            Kind = CellKind.Function,
            Instruction = instruction,
            InstructionIndex = instructionIndex,
            FunctionSpanRows = network.Height,
            FunctionSecondaryRow = resetOffset
        });

        return network;
    }

    /// <summary>
    /// The left network's columns come first and the taller side sets the height.
    /// </summary>
    private static Network Series(Network left, Network right)
    {
        var height = Math.Max(left.Height, right.Height);
        if (left.Height > 1 && right.Height > 1)
        {
            // Both sides span several rows: join them with a wire on the first row and
            // break the lower rows so their wires stay apart.
            var leftWidth = left.Width;
            var result = new Network { Width = left.Width + 1 + right.Width, Height = height };
            result.Nodes.AddRange(left.CloneShifted(0, 0).Nodes);
            result.Nodes.AddRange(right.CloneShifted(leftWidth + 1, 0).Nodes);
            // The gap column gets a wire only on row 0, and the SeriesBreak markers below it stop
            // FillRowWires from bridging the lower rows. Two 2-row networks of widths 2 and 1 give
            // width 4 with the gap at column 2.
            result.Nodes.Add(new PlacedNode { Row = 0, Col = leftWidth, Kind = CellKind.WireH });
            for (var row = 1; row < height; row++)
                result.Nodes.Add(new PlacedNode { Row = row, Col = leftWidth, SeriesBreak = true });
            return result;
        }

        // If either side is a single row, the two networks touch directly with no gap column.
        var normal = new Network { Width = left.Width + right.Width, Height = height };
        normal.Nodes.AddRange(left.CloneShifted(0, 0).Nodes);
        normal.Nodes.AddRange(right.CloneShifted(left.Width, 0).Nodes);
        return normal;
    }

    /// <summary>
    /// Stacks bottom under top, then draws a left bus on every row and a right bus only over rows
    /// that span those with a horizontal carrier in the last column.
    /// </summary>
    private static Network Parallel(Network top, Network bottom, LayoutContext ctx)
    {
        var width = Math.Max(top.Width, bottom.Width);
        var result = new Network { Width = width, Height = top.Height + bottom.Height };
        // Pre-increment makes the first id 1, so no bus uses 0, which SameBus in LadderPower
        // treats as no bus.
        var busId = ++ctx.NextBus;
        result.Nodes.AddRange(PadWidth(top, width).Nodes);
        result.Nodes.AddRange(PadWidth(bottom, width).CloneShifted(0, top.Height).Nodes);

        // The first and last rows powered at the right edge bound the right bus, and rows between
        // them are included even if unpowered. No right bus is drawn if no row reaches the edge.
        var firstPowered = -1;
        var lastPowered = -1;
        for (var row = 0; row < result.Height; row++)
        {
            if (RowHasPowerAt(result, row, width - 1))
            {
                if (firstPowered < 0) firstPowered = row;
                lastPowered = row;
            }
        }

        for (var row = 0; row < result.Height; row++)
        {
            result.Nodes.Add(new PlacedNode { Row = row, Col = 0, Kind = CellKind.WireV, BusLeft = true, BusId = busId });
            if (firstPowered >= 0 && row >= firstPowered && row <= lastPowered)
                result.Nodes.Add(new PlacedNode { Row = row, Col = width - 1, Kind = CellKind.WireV, BusRight = true, BusId = busId });
        }

        return result;
    }

    /// <summary>
    /// Returns a copy widened to the given width. Only row 0 is extended, and only if it carries
    /// power in its last column: a contact at column 0 padded from width 1 to 3 gets wires at
    /// columns 1 and 2.
    /// </summary>
    private static Network PadWidth(Network network, int width)
    {
        var result = network.CloneShifted(0, 0);
        result.Width = width;
        if (width <= network.Width)
            return result;

        for (var row = 0; row < Math.Min(network.Height, 1); row++)
        {
            if (!RowHasPowerAt(network, row, network.Width - 1))
                continue;

            for (var col = network.Width; col < width; col++)
                result.Nodes.Add(new PlacedNode { Row = row, Col = col, Kind = CellKind.WireH });
        }

        return result;
    }

    /// <summary>
    /// Vertical wires and other kinds don't count as carrying power along the row.
    /// </summary>
    private static bool RowHasPowerAt(Network network, int row, int col)
    {
        foreach (var node in network.Nodes)
        {
            if (node.Row != row || node.Col != col)
                continue;

            switch (node.Kind)
            {
                case CellKind.WireH or CellKind.Contact or CellKind.Coil or CellKind.Junction or CellKind.Function:
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Holds the next bus id for one BuildNetwork call, so each parallel within a rung gets a
    /// distinct id.
    /// </summary>
    private sealed class LayoutContext
    {
        public int NextBus;
    }
}
