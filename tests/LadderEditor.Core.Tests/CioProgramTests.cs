using System.Text;
using LadderEditor.Core.Compile;
using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;
using LadderEditor.Core.Search;

namespace LadderEditor.Core.Tests;

public class CioProgramTests
{
    /// <summary>
    /// Turns each instruction back into mnemonic text, so a rung can be compared as a string array.
    /// </summary>
    private static string[] Mnemonics(Rung rung) => rung.Instructions.Select(i => i.ToMnemonic()).ToArray();

    [Fact]
    public void ParsedTextWritesBackTheSame()
    {
        // The text is parsed, written, and parsed again. Every later check reads the second parse,
        // so each checked field must survive a full write and read.
        var program = CioParser.Parse(TestFiles.SampleText);
        var written = CioWriter.Write(program);
        var again = CioParser.Parse(written);

        Assert.Equal("/CIOPRG1750VR", again.Marker);
        Assert.Equal(("HANDLING", "SAMPLE", "HANDLING"), (again.Name, again.Attr, again.Cioap));
        Assert.Equal([1900, 0, 40], again.MemoryMap[0]);
        // Rungs from both parts are compared in order through ToString.
        Assert.Equal(program.AllRungs.Select(r => r.ToString()), again.AllRungs.Select(r => r.ToString()));
        Assert.Equal(["STR #40070", "OUT #50070"], Mnemonics(again.SystemRungs[0]));
        Assert.Equal(4, again.UserRungs.Count);
        Assert.Equal("1,GRIPPER OPEN TIMEOUT", again.Alarm1[0]);
        Assert.Equal("1,CHECK AIR PRESSURE", again.Message1[0]);
        // All 128 entries of Alarm2 must come through the round trip.
        Assert.Equal(128, again.Alarm2.Count);
        // Writing the reparsed program must give exactly the first written text, so the writer's
        // output is stable after one round trip.
        Assert.Equal(written, CioWriter.Write(again));
    }

    [Fact]
    public void FileKeepsItsShiftJisEncodingUnlessTheTextNeedsUtf8()
    {
        var folder = TestFiles.NewFolder();
        // The message is swapped for Japanese text, and the file is saved as Shift JIS. The parser
        // must therefore detect that encoding and not assume UTF-8.
        var text = TestFiles.SampleText.Replace("1,CHECK AIR PRESSURE", "1,エア圧確認");
        var path = TestFiles.Write(folder, "JP.cio", text, TextEncoding.ShiftJis);

        var program = CioParser.ParseFile(path);
        Assert.Equal(path, program.SourcePath);
        // 932 is the Shift JIS code page. The program keeps it, and the later save reuses it.
        Assert.Equal(932, program.SourceEncoding!.CodePage);
        Assert.Equal("1,エア圧確認", program.Message1[0]);

        var copy = Path.Combine(folder, "copy.cio");
        // Saving to a new path moves SourcePath to that path. Every character still fits Shift
        // JIS, so the bytes decode under Shift JIS to exactly the writer text.
        CioWriter.WriteFile(program, copy);
        Assert.Equal(copy, program.SourcePath);
        Assert.Equal(CioWriter.Write(program), TextEncoding.ShiftJis.GetString(File.ReadAllBytes(copy)));

        // Hangul has no Shift JIS form. Once such a message is added, the saved bytes must decode
        // as UTF-8 and still contain it.
        program.Message2.Add("1,한국어");
        CioWriter.WriteFile(program, copy);
        Assert.Contains("1,한국어", Encoding.UTF8.GetString(File.ReadAllBytes(copy)));
    }

    [Theory]
    [InlineData("JMP #00010", 9, "Unknown opcode 'JMP'")]
    [InlineData("STR X10", 9, "Invalid operand 'X10'")]
    public void BadProgramLineNamesItsFileLine(string line, int lineNo, string message)
    {
        var text = TestFiles.SampleText.Replace("STR #40070", line);
        var error = Assert.Throws<CioParseException>(() => CioParser.Parse(text));
        Assert.Equal(lineNo, error.Line);
        Assert.Equal($"Line {lineNo}: {message}", error.Message);
    }

    [Fact]
    public void StrayHeaderLineIsRefused()
    {
        var error = Assert.Throws<CioParseException>(() => CioParser.Parse("/CIOPRG1750VR\n//NAME A\nHELLO\nPART 1\n"));
        Assert.Equal(3, error.Line);
    }

    [Theory]
    [InlineData("/CIOPRG1750VR", "")]
    [InlineData("/CIOPRG DX100", "")]
    [InlineData("/CIOPRG DX100", "ARC")]
    public void ListingLinesAreTheLinesTheWriterWrites(string marker, string cioap)
    {
        var program = CioParser.Parse(TestFiles.SampleText);
        // Each marker and Cioap pair is written out. The text is split on '\n', so the 1-based
        // FileLine indexes the array after subtracting one.
        program.Marker = marker;
        program.Cioap = cioap;
        var file = CioWriter.Write(program).Split('\n');

        foreach (var part in new[] { LadderPart.System, LadderPart.User })
        {
            var lines = CioListing.Lines(program, part);
            // A listing holds exactly one line for each instruction in that part.
            Assert.Equal(program.RungsOf(part).Sum(r => r.Instructions.Count), lines.Count);
            foreach (var line in lines)
                Assert.Equal(line.Text, file[line.FileLine - 1].TrimEnd());
        }
    }

    [Fact]
    public void EditDiffReportsEachLineAgainstTheBaseline()
    {
        var program = CioParser.Parse(TestFiles.SampleText);
        // Capture takes a snapshot before any edit, and State, SystemChanged and Diff later
        // compare the live program with it.
        var baseline = RungBaseline.Capture(program);
        var edited = program.UserRungs[0];
        // U001 gets its third instruction replaced, the rung at index 2 is removed and a new rung
        // is appended. Reindex then renumbers, so the former U004 takes the label U003.
        edited.Instructions[2] = CioParser.ParseInstruction("AND-NOT #00015");
        program.UserRungs.RemoveAt(2);
        var added = new Rung();
        added.Instructions.AddRange([CioParser.ParseInstruction("STR #00016"), CioParser.ParseInstruction("OUT #10011")]);
        program.UserRungs.Add(added);
        program.Reindex();

        Assert.Equal(RungEditState.Modified, RungBaseline.State(edited, baseline));
        Assert.Equal(RungEditState.Added, RungBaseline.State(added, baseline));
        Assert.Equal(RungEditState.Unchanged, RungBaseline.State(program.UserRungs[1], baseline));
        Assert.False(RungBaseline.SystemChanged(program, baseline));

        // A removed line has no file line, which is why the text shows a double space. A replaced
        // instruction appears as Removed followed by Added. The old U003 lines are reported as
        // removed, under the label that the former U004 now carries unchanged. File lines run on
        // from 12 and skip the removed lines, so the new rung starts at 21.
        var diff = CioListing.Diff(program, LadderPart.User, baseline)
            .Select(e => $"{e.RungLabel} {e.Change} {e.FileLine} {e.Text}");
        Assert.Equal(new[]
        {
            "U001 Unchanged 12 STR #00010",
            "U001 Unchanged 13 OR #00011",
            "U001 Removed  AND-NOT #00012",
            "U001 Added 14 AND-NOT #00015",
            "U001 Unchanged 15 OUT #10010",
            "U002 Unchanged 16 STR #10010",
            "U002 Unchanged 17 TMR M000,10",
            "U002 Unchanged 18 OUT #70010",
            "U003 Removed  STR #00013",
            "U003 Removed  STR #00014",
            "U003 Removed  CNT M001,5",
            "U003 Removed  OUT #70011",
            "U003 Unchanged 19 GSTR #00020",
            "U003 Unchanged 20 GOUT #10020",
            "U004 Added 21 STR #00016",
            "U004 Added 22 OUT #10011",
        }, diff);

        program.SystemRungs[0].Instructions[0].Opcode = Opcode.StrNot;
        Assert.True(RungBaseline.SystemChanged(program, baseline));
        Assert.Equal("S001 Added 9 STR-NOT #40070",
            CioListing.Diff(program, LadderPart.System, baseline).Where(e => e.Change == ListingChange.Added)
                .Select(e => $"{e.RungLabel} {e.Change} {e.FileLine} {e.Text}").Single());
    }

    [Theory]
    [InlineData("TMR M600,10", "TMR Timer register must be a register M000–M559 (got M600).")]
    [InlineData("OUT #10018", "OUT Address must be a relay #XXXXX (got #10018).")]
    [InlineData("SHL M000,17,M001", "SHL Count must be a decimal 0–16 (got 17).")]
    [InlineData("MUL M000,2,M599", "MUL Dn must be a register M000–M598 (got M599).")]
    [InlineData("GSTR #00021", "GSTR Address must be a relay byte #XXXX0 (got #00021).")]
    public void RuleCheckNamesTheOperandAndWhatItMayBe(string line, string problem)
    {
        // Check returns a list of messages. Each case breaks one operand rule, so exactly one
        // message is expected, naming the opcode, the operand role, the allowed form and the value
        // given.
        Assert.Equal([problem], InstructionRules.Check(CioParser.ParseInstruction(line)));
    }

    [Fact]
    public void WrittenBitsAndRegisters()
    {
        IEnumerable<int> Bits(string line) => InstructionRules.WrittenRelayBits(CioParser.ParseInstruction(line));
        Assert.Equal([10010], Bits("OUT #10010"));
        // A plain # destination covers a whole byte. #70013 yields the eight bits 70010 through
        // 70017.
        Assert.Equal(Enumerable.Range(70010, 8), Bits("MOV M000,#70013"));
        // The W# word form spans the bytes 7001 and 7002. The bits come interleaved, as the first
        // four values show: bit 0 of each byte, then bit 1.
        Assert.Equal([70010, 70020, 70011, 70021], Bits("MOV M000,W#70010").Take(4));
        Assert.Empty(Bits("STR #00010"));
        // TMR writes its own register and MOV writes its destination register. A MOV into a relay
        // gives null.
        Assert.Equal(Operand.Register(5), InstructionRules.WrittenRegister(CioParser.ParseInstruction("TMR M005,10")));
        Assert.Equal(Operand.Register(10), InstructionRules.WrittenRegister(CioParser.ParseInstruction("MOV 5,M010")));
        Assert.Null(InstructionRules.WrittenRegister(CioParser.ParseInstruction("MOV 5,#70010")));
    }

    [Theory]
    [InlineData("STR #00010|STR #00011|OUT #10010", "OUT has 2 unjoined blocks; join them with OR-STR or AND-STR.")]
    [InlineData("AND #00010|OUT #10010", "AND has no preceding STR block.")]
    [InlineData("STR #00010|OR-STR|OUT #10010", "OR-STR needs two blocks on the stack.")]
    [InlineData("STR #00010|CNT M001,5|OUT #10010", "CNT needs a count block and a reset block (two STR blocks).")]
    [InlineData("TMR M000,10|OUT #10010", "TMR has no input block.")]
    [InlineData("OUT #10010", "OUT has no input block.")]
    public void StackCheckFindsTheMiswiredInstruction(string rung, string problem)
    {
        // depth is passed by ref through every Step, so each instruction sees the block count left
        // by those before it. Step returns a message only where an instruction breaks the stack
        // rules.
        var depth = 0;
        var problems = rung.Split('|').Select(line => RungStack.Step(ref depth, CioParser.ParseInstruction(line).Opcode))
            .Where(p => p is not null);
        Assert.Equal([problem], problems);
    }

    [Fact]
    public void DepthBeforeAnInstruction()
    {
        var rung = CioParser.Parse(TestFiles.SampleText).UserRungs[2].Instructions;
        // DepthAfter(rung, i) is the depth once the first i instructions have run on the counter
        // rung. It is 0 at the start, 1 and then 2 after the two STR blocks, and 1 once CNT takes
        // both. It stays 1 at i = 4, one past the last index, after OUT.
        Assert.Equal([0, 1, 2, 1, 1], Enumerable.Range(0, 5).Select(i => RungStack.DepthAfter(rung, i)));
    }

    [Fact]
    public void SearchFindsByTextAddressNameCoilAndLine()
    {
        var program = CioParser.Parse(TestFiles.SampleText);
        // Naming relay 10 lets a plain text query find it by that name.
        program.Names.SetRelay(10, "START PB", "");
        // Each hit prints as part, rung index and instruction index, all zero-based.
        string Where(IEnumerable<SearchHit> hits) => string.Join(";", hits.Select(h => $"{h.Part}{h.RungIndex}.{h.InstructionIndex}"));

        // Text matching ignores case, so "tmr" finds the timer at rung 1, instruction 1.
        Assert.Equal("User1.1", Where(LadderSearch.Find(program, "tmr")));
        // A constant of the same value counts as the same address (TMR M000,10).
        Assert.Equal("User0.0;User1.1", Where(LadderSearch.Find(program, "#00010")));
        Assert.Equal("User0.0", Where(LadderSearch.Find(program, "start pb")));
        // OutCoil mode keeps only the OUT that writes #10010 and skips the contact use of it in
        // rung 1.
        Assert.Equal("User0.3", Where(LadderSearch.Find(program, "#10010", SearchMode.OutCoil)));
        // In LineNumber mode, 12 is the file line of the first user instruction, and 99 matches
        // nothing.
        Assert.Equal("User0.0", Where(LadderSearch.Find(program, "12", SearchMode.LineNumber)));
        Assert.Equal("User1.0", Where(LadderSearch.Find(program, "3", SearchMode.LineNumber)));
        Assert.Equal("", Where(LadderSearch.Find(program, "99", SearchMode.LineNumber)));
        // A query that is only blank returns no hits at all.
        Assert.Empty(LadderSearch.Find(program, "  "));
        // CrossReference lists every use of the relay: the coil in rung 0 and the contact in rung
        // 1.
        Assert.Equal("User0.3;User1.0", Where(LadderSearch.CrossReference(program, Operand.Relay(10010))));
        // FindOutRung gives the index of the rung whose OUT writes the bit, here the counter rung
        // at index 2, and null when no OUT writes it.
        Assert.Equal(2, LadderSearch.FindOutRung(program, 70011));
        Assert.Null(LadderSearch.FindOutRung(program, 70012));
    }
}
