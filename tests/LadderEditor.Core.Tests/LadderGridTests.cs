/*
 * Tests for laying rungs out on the grid and editing them through it. MnemonicToGrid builds a
 * LadderGrid from a rung's instructions, and LadderPower traces power through that grid from a map
 * of on bits. LadderDrop, LadderBranch and GridToMnemonic edit the instruction list itself. Rungs
 * are written as mnemonics joined by '/', built with R and read back with M. Most editing tests
 * finish with AssertWellFormed, which checks that the edited list still passes the stack check.
 */
using LadderEditor.Core.Compile;
using LadderEditor.Core.Layout;
using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;

namespace LadderEditor.Core.Tests;

public class LadderGridTests
{
    private const string Basic = "STR #00010/AND #00011/OUT #10010";

    /// <summary>
    /// Empty text gives a rung with no instructions. Otherwise each piece is parsed with its
    /// 1-based position as its source line.
    /// </summary>
    private static Rung R(string text)
    {
        var rung = new Rung();
        if (text.Length > 0)
            rung.Instructions.AddRange(text.Split('/').Select((line, i) => CioParser.ParseInstruction(line, i + 1)));
        return rung;
    }

    private static string M(Rung rung) => string.Join("/", rung.Instructions.Select(i => i.ToMnemonic()));

    /// <summary>Each cell as its kind and instruction index, rows split by '|'.</summary>
    private static string Cells(LadderGrid grid) => string.Join("|", Enumerable.Range(0, grid.Height).Select(row =>
        string.Join(" ", Enumerable.Range(0, grid.Width).Select(col => grid[row, col]).Select(c =>
            c.Kind is CellKind.Empty or CellKind.WireH or CellKind.WireV ? c.Kind.ToString() : $"{c.Kind}{c.InstructionIndex}"))));

    /// <summary>
    /// One shared depth is stepped through every instruction, and no step may report a problem. The
    /// final depth is not checked.
    /// </summary>
    private static void AssertWellFormed(Rung rung)
    {
        var depth = 0;
        Assert.All(rung.Instructions, i => Assert.Null(RungStack.Step(ref depth, i.Opcode)));
    }

    [Fact]
    public void RungsLayOutOnTheGrid()
    {
        var grids = MnemonicToGrid.BuildAll(CioParser.Parse(TestFiles.SampleText).UserRungs);
        // The OR contact sits on row 1 under the STR contact. The coil stays on row 0 after the
        // AND-NOT.
        Assert.Equal("Contact0 Contact2 Coil3|Contact1 Empty Empty", Cells(grids[0]));
        Assert.Equal("Contact0 Function1 Coil2", Cells(grids[1]));
        Assert.Equal("Contact0 Function2 Coil3|Contact1 Empty Empty", Cells(grids[2]));
        // The counter box spans rows 0 and 1, with its second input on row 1.
        Assert.Equal(1, grids[2][0, 1].FunctionSecondaryRow);
        Assert.Equal("WireH Function1", Cells(grids[3]));
        // The group rung shows a wire and a GRP box, whose companion is the GSTR at index 0.
        Assert.Equal(("GRP", 0), (grids[3][0, 1].Caption, grids[3][0, 1].CompanionIndex));
        // The branch contact on row 1 joins the bus on both sides.
        Assert.True(grids[0][1, 0].BusLeft && grids[0][1, 0].BusRight);

        var blocks = MnemonicToGrid.Build(R("STR #00010/AND #00011/STR #00012/AND #00013/OR-STR/STR #00014/OR #00015/AND-STR/OUT #10010"));
        // Two multi-row blocks in series are kept apart by a spacer column wired on the first row only.
        Assert.Equal("Contact0 Contact1 WireH Contact5 Coil8|Contact2 Contact3 Empty Contact6 Empty", Cells(blocks));
        // The lower rows of the two blocks have different bus ids, so they are not joined.
        Assert.NotEqual(blocks[1, 1].BusRightId, blocks[1, 3].BusLeftId);
    }

    [Fact]
    public void PowerFlowsThroughOnContacts()
    {
        var grid = MnemonicToGrid.Build(R("STR #00010/OR #00011/AND-NOT #00012/OUT #10010"));
        // The output is on when 10 or 11 is on and 12 is off.
        bool Output(params int[] on) => LadderPower.Trace(grid, on.ToDictionary(b => b, _ => true)).Output;
        Assert.True(Output(10));
        Assert.True(Output(11));
        Assert.False(Output(10, 12));
        Assert.False(Output());

        var blocks = MnemonicToGrid.Build(R("STR #00010/AND #00011/STR #00012/AND #00013/OR-STR/STR #00014/OR #00015/AND-STR/OUT #10010"));
        // The blocks are (10 AND 11 OR 12 AND 13) AND (14 OR 15). With 12 and 13 on, the result
        // needs 14 or 15; with 10, 13 and 14 on, neither series pair is complete.
        Assert.True(LadderPower.Trace(blocks, new Dictionary<int, bool> { [12] = true, [13] = true, [15] = true }).Output);
        Assert.False(LadderPower.Trace(blocks, new Dictionary<int, bool> { [12] = true, [13] = true }).Output);
        Assert.False(LadderPower.Trace(blocks, new Dictionary<int, bool> { [10] = true, [13] = true, [14] = true }).Output);

        var timer = LadderPower.Trace(MnemonicToGrid.Build(R("STR #10010/TMR M000,10/OUT #70010")), new Dictionary<int, bool> { [10010] = true });
        // TimerInputs is keyed by instruction index, and TMR at index 1 is powered.
        Assert.True(timer.TimerInputs[1]);
        var counter = MnemonicToGrid.Build(R("STR #00013/STR #00014/CNT M001,5/OUT #70011"));
        // The counter reports two inputs, count then reset: 13 drives the first and 14 the second.
        Assert.Equal((true, false), LadderPower.Trace(counter, new Dictionary<int, bool> { [13] = true }).CounterInputs[2]);
        Assert.Equal((false, true), LadderPower.Trace(counter, new Dictionary<int, bool> { [14] = true }).CounterInputs[2]);
    }

    /// <summary>
    /// A drop names a part, a grid cell and a zone. The returned index is the selected instruction,
    /// and -1 means the drop was refused and the rung is unchanged. A contact dropped Below, or on
    /// the empty cell under it, is wrapped in its own STR block with a blank parallel branch. CNT
    /// gets a blank STR as its reset input, and an output part replaces the coil. GOUT turns the
    /// rung into a GSTR/GOUT pair, while GSTR alone, or a contact dropped on a group rung, is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData(Basic, Opcode.And, 0, 1, DropZone.On, 2, "STR #00010/AND #00011/AND/OUT #10010")]
    [InlineData(Basic, Opcode.AndNot, 0, 0, DropZone.Before, 0, "STR-NOT/AND #00010/AND #00011/OUT #10010")]
    [InlineData(Basic, Opcode.And, 0, 1, DropZone.Before, 1, "STR #00010/AND/AND #00011/OUT #10010")]
    [InlineData(Basic, Opcode.Or, 0, 0, DropZone.Below, 1, "STR #00010/OR/AND #00011/OUT #10010")]
    [InlineData(Basic, Opcode.Or, 0, 1, DropZone.Below, 2, "STR #00010/STR #00011/STR/OR-STR/AND-STR/OUT #10010")]
    [InlineData(Basic, Opcode.And, 1, 1, DropZone.On, 2, "STR #00010/STR #00011/STR/OR-STR/AND-STR/OUT #10010")]
    [InlineData(Basic, Opcode.And, 0, 2, DropZone.On, 2, "STR #00010/AND #00011/AND/OUT #10010")]
    [InlineData("STR #00010/OR #00011/AND #00012/OUT #10010", Opcode.And, 1, 1, DropZone.On, 2, "STR #00010/STR #00011/AND/OR-STR/AND #00012/OUT #10010")]
    [InlineData("STR #00010/OR #00011/OUT #10010", Opcode.And, 1, 0, DropZone.Before, 1, "STR #00010/STR/AND #00011/OR-STR/OUT #10010")]
    [InlineData(Basic, Opcode.Tmr, 0, 0, DropZone.On, 1, "STR #00010/TMR/AND #00011/OUT #10010")]
    [InlineData(Basic, Opcode.Cnt, 0, 0, DropZone.On, 3, "STR #00010/AND #00011/STR/CNT/OUT #10010")]
    [InlineData(Basic, Opcode.Pls, 0, 0, DropZone.On, 2, "STR #00010/AND #00011/PLS")]
    [InlineData("", Opcode.Cnt, 0, 0, DropZone.On, 2, "STR/STR/CNT")]
    [InlineData("STR/OUT #10020", Opcode.Gout, 0, 0, DropZone.On, 0, "GSTR/GOUT")]
    [InlineData(Basic, Opcode.Gstr, 0, 0, DropZone.On, -1, Basic)]
    [InlineData("GSTR #00020/GOUT #10020", Opcode.And, 0, 0, DropZone.On, -1, "GSTR #00020/GOUT #10020")]
    [InlineData("STR #10010/TMR M000,10/OUT #70010", Opcode.Or, 0, 1, DropZone.Below, -1, "STR #10010/TMR M000,10/OUT #70010")]
    public void DroppedPartEditsTheRung(string rung, Opcode part, int row, int col, DropZone zone, int selected, string result)
    {
        var edited = R(rung);
        var drop = LadderDrop.Apply(edited, MnemonicToGrid.Build(edited), part, row, col, zone);
        Assert.Equal((selected, result), (drop.InstructionIndex, M(edited)));
        AssertWellFormed(edited);
    }

    [Fact]
    public void DroppedOperandIsAssignedOrBecomesAContact()
    {
        var rung = R("STR #00010/AND/TMR/OUT #10010");
        var grid = MnemonicToGrid.Build(rung);
        // A relay dropped on a contact with no operand fills it, and a register dropped on a TMR
        // with none does the same.
        Assert.Equal("#00012 assigned to AND", LadderDrop.ApplyOperand(rung, grid, Operand.Relay(12), 0, 1, DropZone.On).Message);
        Assert.Equal("M003 assigned to TMR", LadderDrop.ApplyOperand(rung, grid, Operand.Register(3), 0, 2, DropZone.On).Message);
        // AssignOperand on a contact that already has a relay replaces that relay.
        Assert.Equal("#00013 replaced with #00014", LadderDrop.AssignOperand(R("STR #00013/OUT #10010"), 0, Operand.Relay(14)).Message);
        // A register is refused on a contact, and so is a drop on a cell without a timer or
        // counter. The rung line that follows shows both refusals left it unchanged.
        Assert.Equal("A register cannot be assigned to AND", LadderDrop.ApplyOperand(rung, grid, Operand.Register(3), 0, 1, DropZone.On).Message);
        Assert.Equal("Drop a register on a timer or counter", LadderDrop.ApplyOperand(rung, grid, Operand.Register(3), 1, 1, DropZone.Below).Message);
        Assert.Equal("STR #00010/AND #00012/TMR M003/OUT #10010", M(rung));

        // A relay dropped After a contact adds a new AND right after it, at index 1.
        var drop = LadderDrop.ApplyOperand(rung, grid, Operand.Relay(15), 0, 0, DropZone.After);
        Assert.Equal((1, "Contact added after #00010 (#00015)"), (drop.InstructionIndex, drop.Message));
        Assert.Equal("STR #00010/AND #00015/AND #00012/TMR M003/OUT #10010", M(rung));
    }

    [Fact]
    public void ContactInsertedAfterAnInstruction()
    {
        var rung = R("STR #00010/OR #00011/OUT #10010");
        // Index 1 is an OR contact. It becomes a STR block joined by OR-STR, so the new AND-NOT is
        // in series with #00011 only, and the new contact sits at index 2.
        Assert.Equal(2, LadderDrop.InsertContactAfter(rung, 1, inverted: true).InstructionIndex);
        Assert.Equal("STR #00010/STR #00011/AND-NOT/OR-STR/OUT #10010", M(rung));
        AssertWellFormed(rung);

        var coilOnly = R("OUT #10010");
        LadderDrop.InsertContactAfter(coilOnly, 0, inverted: false);
        // A rung with only a coil gets a blank STR in front of it.
        Assert.Equal("STR/OUT #10010", M(coilOnly));
    }

    [Theory]
    [InlineData("STR #00010/AND #00011/AND #00012/OUT #10010", 2, 1, 3, "STR #00010/STR #00011/AND #00012/STR/OR-STR/AND-STR/OUT #10010")]
    [InlineData("STR #00010/AND #00011/OUT #10010", 0, 1, 2, "STR #00010/AND #00011/STR/OR-STR/OUT #10010")]
    [InlineData("STR #00010/OR #00011/OUT #10010", 1, 1, 2, "STR #00010/OR #00011/OR/OUT #10010")]
    [InlineData("STR #00010/STR #00011/AND #00012/OR-STR/OUT #10010", 1, 2, 3, "STR #00010/STR #00011/AND #00012/STR/OR-STR/OR-STR/OUT #10010")]
    [InlineData("STR #00010/AND #00011/OUT #10010", 2, 2, -1, "STR #00010/AND #00011/OUT #10010")]
    [InlineData("GSTR #00020/GOUT #10020", 0, 0, -1, "GSTR #00020/GOUT #10020")]
    public void BranchWrapsABlock(string text, int start, int end, int inserted, string result)
    {
        var rung = R(text);
        // CanWrap only tests the range and must leave the rung untouched.
        Assert.Equal(inserted >= 0, LadderBranch.CanWrap(rung, start, end));
        Assert.Equal(text, M(rung));
        // Around wraps instructions start through end in a parallel branch and returns the index
        // of the new blank contact. For 1..2 in the first case, AND #00011 and AND #00012 become a
        // STR block. The blank STR is ORed with it, and AND-STR ties it to #00010, with the blank
        // at 3. A range that is only an OR contact just gains an OR. A range on the coil, or on a
        // group rung, returns -1.
        Assert.Equal(inserted, LadderBranch.Around(rung, start, end));
        Assert.Equal(result, M(rung));
        AssertWellFormed(rung);
    }

    [Fact]
    public void GridEditsInsertReplaceAndRemove()
    {
        var rung = R(Basic);
        // An index past the end is clamped, so AND #00012 goes last, after OUT, at index 3.
        GridToMnemonic.InsertInstruction(rung, 99, CioParser.ParseInstruction("AND #00012"));
        GridToMnemonic.ReplaceInstruction(rung, 1, CioParser.ParseInstruction("AND-NOT #00013"));
        // The replacement takes the source line of the instruction it replaced.
        Assert.Equal(2, rung.Instructions[1].SourceLine);
        GridToMnemonic.RemoveInstruction(rung, 3);
        Assert.Equal("STR #00010/AND-NOT #00013/OUT #10010", M(rung));
        Assert.Throws<ArgumentOutOfRangeException>(() => GridToMnemonic.ReplaceInstruction(rung, 3, new Instruction(Opcode.And)));
        // FromRung returns new instruction objects, not the rung's own.
        Assert.NotSame(rung.Instructions[0], GridToMnemonic.FromRung(rung)[0]);

        var last = R("OUT #10010");
        // The single coil of a rung is not removed.
        GridToMnemonic.RemoveInstruction(last, 0);
        Assert.Equal("OUT #10010", M(last));
    }
}
