/*
 * Holds the intermediate layout that MnemonicToGrid combines: a Network pairs a width and height
 * with PlacedNode entries in local coordinates. CloneShifted copies those nodes at an offset so
 * sub-networks can sit inside larger ones.
 */
namespace LadderEditor.Core.Layout;

/// <summary>
/// An intermediate symbol/parallel network produced while flattening one Xinje MNEMONIC rung.
/// </summary>
public sealed class Network
{
    public int Width { get; set; }
    public int Height { get; set; } = 1;
    public List<PlacedNode> Nodes { get; } = [];

    /// <summary>
    /// Only node coordinates move, while Width and Height are copied unchanged, so the caller sizes
    /// the enclosing network.
    /// </summary>
    public Network CloneShifted(int dx, int dy)
    {
        var clone = new Network { Width = Width, Height = Height };
        foreach (var node in Nodes)
        {
            clone.Nodes.Add(new PlacedNode
            {
                Row = node.Row + dy,
                Col = node.Col + dx,
                Kind = node.Kind,
                Instruction = node.Instruction,
                InstructionIndex = node.InstructionIndex,
                BusLeft = node.BusLeft,
                BusRight = node.BusRight,
                BusId = node.BusId,
                FunctionSpanRows = node.FunctionSpanRows,
                FunctionSecondaryRow = node.FunctionSecondaryRow,
                SeriesBreak = node.SeriesBreak
            });
        }

        return clone;
    }
}

public sealed class PlacedNode
{
    public int Row { get; set; }
    public int Col { get; set; }
    public CellKind Kind { get; set; }
    public Models.Instruction? Instruction { get; set; }
    /// <summary>
    /// -1 marks a node with no instruction, such as a wire or bus.
    /// </summary>
    public int InstructionIndex { get; set; } = -1;
    public bool BusLeft { get; set; }
    public bool BusRight { get; set; }
    /// <summary>
    /// 0 means no bus; Parallel assigns ids from 1.
    /// </summary>
    public int BusId { get; set; }
    public int FunctionSpanRows { get; set; } = 1;
    /// <summary>
    /// Rows below the function node where its second input starts; -1 means none.
    /// </summary>
    public int FunctionSecondaryRow { get; set; } = -1;
    /// <summary>
    /// Marks a column that FillRowWires must not fill or wire across in this row.
    /// </summary>
    public bool SeriesBreak { get; set; }
}
