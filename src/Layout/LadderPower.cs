/*
 * Works out which cell edges of one rung's grid carry power by flooding outward from the left rail
 * breadth-first. It then reads the rung output and the timer and counter block inputs off the
 * resulting map. Trace creates an instance and runs the flood once, so all results are filled in
 * before it returns. Contacts pass power according to a caller-supplied per-instruction predicate.
 * Power moves between rows only where two stacked cells share the same numbered left or right bus.
 */
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Layout;

/// <summary>
/// Simulates the rail into and within one rung. AND/OR/ORS/ANDS are driven by operand bits,
/// and function blocks by their <c>EN</c>/address preconditions.
/// </summary>
public sealed class LadderPower
{
    private readonly LadderGrid _grid;
    private readonly Func<int, bool> _instructionOn;
    /// <summary>
    /// Power at the left edge of each cell, indexed [row, x]; a conducting cell at column c
    /// energises x = c + 1.
    /// </summary>
    private readonly bool[,] _powered;

    /// <summary>
    /// Power arriving at the left edge of the last column on row 0, where MnemonicToGrid places the
    /// rung's output cell.
    /// </summary>
    public bool Output { get; private set; }

    /// <summary>
    /// Instruction index → whether that TMR block's input edge is powered.
    /// </summary>
    public Dictionary<int, bool> TimerInputs { get; } = [];

    // instructionIndex → (count input powered, reset input powered)
    public Dictionary<int, (bool Count, bool Reset)> CounterInputs { get; } = [];

    private LadderPower(LadderGrid grid, Func<int, bool> instructionOn)
    {
        _grid = grid;
        _instructionOn = instructionOn;
        _powered = new bool[grid.Height, grid.Width + 1]; // last column is the right rail
    }

    public static LadderPower Trace(LadderGrid grid, Func<int, bool> instructionOn)
    {
        var power = new LadderPower(grid, instructionOn);
        power.Run();
        return power;
    }

    /// <summary>
    /// Uses the bit map as the contact predicate, so each contact reads the bit of its
    /// instruction's primary operand.
    /// </summary>
    public static LadderPower Trace(LadderGrid grid, IReadOnlyDictionary<int, bool> bits)
        => Trace(grid, index => RelayOn(grid.Rung, index, bits));

    /// <summary>The relay bit named by an instruction's primary operand.</summary>
    public static bool RelayOn(Rung rung, int index, IReadOnlyDictionary<int, bool>? bits)
    {
        // A missing bit map or an out-of-range index counts as off instead of throwing.
        if (bits == null || index < 0 || index >= rung.Instructions.Count)
            return false;

        var instruction = rung.Instructions[index];
        if (Opcodes.IsRungTerminator(instruction.Opcode))
            return false;

        var operand = instruction.Primary;
        if (operand == null || operand.Kind != OperandKind.Relay)
            return false;

        // RST and SEG read eight consecutive bits starting at the operand and are on if any of
        // them is on; operand 16, for example, checks bits 16 to 23.
        if (instruction.Opcode is Opcode.Rst or Opcode.Seg)
        {
            for (var bit = 0; bit < 8; bit++)
                if (bits.TryGetValue(operand.Value + bit, out var active) && active)
                    return true;
            return false;
        }

        return bits.TryGetValue(operand.Value, out var on) && on;
    }

    /// <summary>
    /// x may equal the width so that callers can query the right-rail edge.
    /// </summary>
    public bool IsHot(int row, int x) => row >= 0 && row < _grid.Height && x >= 0 && x <= _grid.Width && _powered[row, x];

    public bool Conducts(int row, int col)
    {
        if (row < 0 || col < 0 || row >= _grid.Height || col >= _grid.Width)
            return false;
        return Conducts(_grid[row, col]);
    }

    /// <summary>
    /// Bus id 0 means no bus, so two cells without a bus never count as joined.
    /// </summary>
    private static bool SameBus(int a, int b) => a != 0 && a == b;

    /// <summary>
    /// Coils and function blocks never pass power along the row here, because a function's output
    /// edge is seeded separately in Run. Any other kind conducts only if it carries a horizontal
    /// wire.
    /// </summary>
    private bool Conducts(LadderCell cell) => cell.Kind switch
    {
        CellKind.Contact => _instructionOn(cell.InstructionIndex) ^ cell.Inverted,
        CellKind.Coil or CellKind.Function => false,
        _ => cell.WireH
    };

    private void Run()
    {
        var queue = new Queue<(int Row, int Col)>();

        // Marks an edge and queues it only the first time, so each edge is expanded once and the
        // flood terminates.
        void Power(int row, int col)
        {
            if (_powered[row, col])
                return;
            _powered[row, col] = true;
            queue.Enqueue((row, col));
        }

        // Left rail: every row whose first cell holds a wire or a symbol starts powered.
        for (var row = 0; row < _grid.Height; row++)
        {
            var cell = _grid[row, 0];
            if (cell.WireH || cell.Kind is CellKind.Contact or CellKind.Coil or CellKind.Function)
                Power(row, 0);
        }

        // An active, non-terminating function block powers its right-hand edge whether or not its
        // input is powered.
        for (var row = 0; row < _grid.Height; row++)
        for (var col = 0; col < _grid.Width; col++)
        {
            var cell = _grid[row, col];
            if (cell.Kind == CellKind.Function && cell.Instruction is { } fn
                && !Opcodes.IsRungTerminator(fn.Opcode) && _instructionOn(cell.InstructionIndex))
            {
                Power(row, col + 1);
            }
        }

        // From each powered edge, power moves right through a conducting cell, and up or down
        // across a bus shared at that same edge.
        while (queue.Count > 0)
        {
            var (row, col) = queue.Dequeue();

            // The right-rail edge has no cell to its right, so it never spreads power
            // horizontally.
            if (col < _grid.Width && Conducts(_grid[row, col]))
                Power(row, col + 1);

            if (row + 1 < _grid.Height && VerticalBetween(row + 1, col))
                Power(row + 1, col);

            if (row > 0 && VerticalBetween(row, col))
                Power(row - 1, col);
        }

        Output = _powered[0, _grid.Width - 1];

        for (var row = 0; row < _grid.Height; row++)
        for (var col = 0; col < _grid.Width; col++)
        {
            var cell = _grid[row, col];
            if (cell.Kind != CellKind.Function || cell.Instruction == null)
                continue;

            // Block inputs are read from the finished flood, at the block's own left edge.
            if (cell.Instruction.Opcode == Opcode.Tmr)
            {
                TimerInputs[cell.InstructionIndex] = _powered[row, col];
            }
            else if (cell.Instruction.Opcode == Opcode.Cnt)
            {
                var count = _powered[row, col];
                // The reset input lies FunctionSecondaryRow rows below the block in the same
                // column; 0 or the -1 default means there is no reset row.
                var reset = cell.FunctionSecondaryRow > 0
                    && row + cell.FunctionSecondaryRow < _grid.Height
                    && _powered[row + cell.FunctionSecondaryRow, col];
                CounterInputs[cell.InstructionIndex] = (count, reset);
            }
        }
    }

    private bool VerticalBetween(int row, int x)
    {
        // Left bus + x: joins row-1's left bus to row's left bus.
        if (x < _grid.Width && x > 0)
        {
            var below = _grid[row, x];
            var above = _grid[row - 1, x];
            // Only the lower cell's BusLeft flag is tested; the upper cell qualifies through its
            // matching nonzero id.
            if (below.BusLeft && SameBus(below.BusLeftId, above.BusLeftId))
                return true;
        }

        // Right bus - x: joins row-1's right bus to row's right bus.
        if (x > 0)
        {
            // A right bus lies on the right side of its cells, so edge x looks at the cells in
            // column x - 1.
            var below = _grid[row, x - 1];
            var above = _grid[row - 1, x - 1];
            if (below.BusRight && above.BusRight && SameBus(below.BusRightId, above.BusRightId))
                return true;
        }

        return false;
    }
}
