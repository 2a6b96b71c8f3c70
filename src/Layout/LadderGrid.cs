using LadderEditor.Core.Models;

namespace LadderEditor.Core.Layout;

/// <summary>One schematic cell.</summary>
public sealed class LadderCell
{
    /// <summary>
    /// What the cell draws; LadderDrop treats only Contact, Pulse, Function and Coil cells as drop
    /// targets.
    /// </summary>
    public CellKind Kind { get; set; }

    /// <summary>Instruction drawn in this cell.</summary>
    public Instruction? Instruction { get; set; }

    /// <summary>Operand drawn with the cell.</summary>
    public Operand? Operand { get; set; }

    /// <summary>Text drawn with the cell.</summary>
    public string Caption { get; set; } = "";

    /// <summary>True when the contact symbol should be drawn as an NC (struck) contact.</summary>
    public bool Inverted { get; set; }

    /// <summary>Rows a function block occupies in the same column (1 = block fits on the instruction row, 2 = split across row below).</summary>
    public int FunctionSpanRows { get; set; } = 1;

    /// <summary>Second row used by a function block that spans <see cref="FunctionSpanRows"/> = 2.</summary>
    public int FunctionSecondaryRow { get; set; } = -1;

    /// <summary>True when this cell draws a horizontal wire on the left/right, connecting to neighbours.</summary>
    public bool WireH { get; set; }

    /// <summary>True when this cell draws a vertical wire on the top/bottom, connecting to neighbours or the rung rails.</summary>
    public bool WireV { get; set; }

    /// <summary>True when the cell's left edge is a (series) bus line; <see cref="BusLeftId"/> groups
    /// segments that belong to one parallel branch, so each branch gets its own colour.</summary>
    public bool BusLeft { get; set; }

    /// <summary>True when the cell's right edge is a (series) bus line — see <see cref="BusLeft"/>.</summary>
    public bool BusRight { get; set; }

    /// <summary>Colour group of the left bus edge (0 when <see cref="BusLeft"/> is false).</summary>
    public int BusLeftId { get; set; }

    /// <summary>Colour group of the right bus edge (0 when <see cref="BusRight"/> is false).</summary>
    public int BusRightId { get; set; }

    /// <summary>Index of the cell's instruction in the rung; -1 when none.</summary>
    public int InstructionIndex { get; set; } = -1;

    /// <summary>Second instruction sharing this cell.</summary>
    public Instruction? Companion { get; set; }

    /// <summary>
    /// Index of Companion in the rung; -1 when there is no companion.
    /// </summary>
    public int CompanionIndex { get; set; } = -1;
}

/// <summary>
/// Schematic grid for one rung.
/// </summary>
public sealed class LadderGrid
{
    /// <summary>
    /// The rung the grid was built from; cell instruction indexes point into its instruction list.
    /// </summary>
    public Rung Rung { get; }
    public int Width { get; }
    public int Height { get; }
    public LadderCell[,] Cells { get; }

    public LadderGrid(Rung rung, int width, int height)
    {
        Rung = rung;
        // Width and height are kept at least 1, so a grid always has a cell at [0, 0] and Width -
        // 1 is a valid column.
        Width = Math.Max(width, 1);
        Height = Math.Max(height, 1);
        // Cells are stored row-major, indexed [row, col], matching the indexer.
        Cells = new LadderCell[Height, Width];
        for (int row = 0; row < Height; row++)
        {
            for (int col = 0; col < Width; col++)
            {
                // Every cell starts with no instruction, index -1, so unfilled cells are never
                // drop targets.
                Cells[row, col] = new LadderCell();
            }
        }
    }

    public LadderCell this[int row, int col] => Cells[row, col];
}
