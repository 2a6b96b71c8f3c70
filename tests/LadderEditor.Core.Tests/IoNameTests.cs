/*
 * Tests for IONAME.DAT and .NAM files and the NameTable built from them. They check that parsing
 * and writing give the same text back, that I/O points map to relay numbers and their mirror
 * relays, that edits move between document and table, where labels are stored, how merges fill or
 * replace names, IoClass area names and point conversions, and IoNameMirror. Plain holds only //IN
 * and //OUT sections, while Extended adds //EXIN and //EXOUT.
 */
using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;

namespace LadderEditor.Core.Tests;

public class IoNameTests
{
    private const string Plain = "/IONAME\r\n//IN\r\nSTART,STOP,,RESET\r\nAUTO\r\n//OUT\r\nLAMP,,BUZZER\r\n";
    private const string Extended = "/EXIONAME\r\n//IN\r\nA,B\r\n//OUT\r\nC\r\n//EXIN\r\nD,E\r\n//EXOUT\r\nF\r\n";

    /// <summary>
    /// Sorts the relays by number and prints them as key=short/long pairs, so two tables can be
    /// compared as one string.
    /// </summary>
    private static string Relays(NameTable names) =>
        string.Join(";", names.Relays.OrderBy(p => p.Key).Select(p => $"{p.Key}={p.Value.ShortName}/{p.Value.LongName}"));

    [Theory]
    [InlineData(Plain)]
    [InlineData(Extended)]
    public void IonameWritesBackWhatItParsed(string text)
    {
        var folder = TestFiles.NewFolder();
        // The file is read from disk, and writing the document back must reproduce the text
        // exactly, including CR LF and empty slots.
        var document = IoNameDatParser.ParseDocumentFile(TestFiles.Write(folder, "IONAME.DAT", text));
        Assert.Equal(text, IoNameDatWriter.Write(document));

        // Out point 6 lies past the names that Plain defines, and this name is too long. The
        // document already holds the first 16 characters, "A NAME LONGER TH", because its Out list
        // equals the one read back.
        document.SetName(IoNameDatSection.Out, 6, "A NAME LONGER THAN SIXTEEN, WITH A COMMA");
        var again = IoNameDatParser.ParseDocument(IoNameDatWriter.Write(document));
        Assert.Equal(document.Out, again.Out);
        Assert.Equal("A NAME LONGER TH", again.GetName(IoNameDatSection.Out, 6));
        Assert.Equal("IONAME.DAT", document.ToNameTable().Type);
    }

    [Fact]
    public void NameTableGivesGpPointsAndTheirMirrorsTheSameLabel()
    {
        // Each point keeps its position even when blank: START, STOP, an empty slot, RESET map to
        // 10, 11, 12, 13, and AUTO on the next line continues at 14. Each IN point also names a
        // mirror relay from 20030 and each OUT point a mirror from 30030. In Extended, EXIN names
        // start at 20010 and EXOUT names at 30010.
        Assert.Equal("10=START/;11=STOP/;13=RESET/;14=AUTO/;10010=LAMP/;10012=BUZZER/;" +
            "20030=START/;20031=STOP/;20033=RESET/;20034=AUTO/;30030=LAMP/;30032=BUZZER/", Relays(IoNameDatParser.Parse(Plain)));
        Assert.Equal("10=A/;11=B/;10010=C/;20010=D/;20011=E/;20030=A/;20031=B/;30010=F/;30030=C/",
            Relays(IoNameDatParser.ParseDocument(Extended).ToNameTable(includeSystem: false)));
        var path = TestFiles.Write(TestFiles.NewFolder(), "IONAME.DAT", Plain);
        Assert.Equal(Relays(IoNameDatParser.Parse(Plain)), Relays(IoNameDatParser.ParseFile(path)));
    }

    [Fact]
    public void EditsReachTheNameTable()
    {
        var document = IoNameDatParser.ParseDocument(Plain);
        var names = document.ToNameTable();
        names.SetRelay(11, "STOP", "stop pushbutton");
        // previous is the state before the edits, and ApplyUserIoTo compares against it to push
        // the changed IN and OUT points.
        var previous = document.Clone();
        document.SetName(IoNameDatSection.In, 1, "GO");
        document.SetName(IoNameDatSection.In, 2, "");

        Assert.Equal(5, document.ApplyUserIoTo(names, previous));
        Assert.Equal("GO", names.RelayDisplay(10));
        Assert.Equal("GO", names.RelayDisplay(20030));
        // Clearing STOP empties the short name of relay 11 but keeps its comment. The mirror 20031
        // had no comment, so it is removed outright.
        Assert.Equal("/stop pushbutton", $"{names.FindRelay(11)!.ShortName}/{names.FindRelay(11)!.LongName}");
        Assert.Null(names.FindRelay(20031));

        // An ExIn edit counts as a system edit in the Plain document. In Extended, ExIn is user
        // I/O, and only the Aux edit counts.
        Assert.False(document.HasSystemEdits(previous));
        document.SetName(IoNameDatSection.ExIn, 1, "EXT");
        Assert.True(document.HasSystemEdits(previous));
        var extended = IoNameDatParser.ParseDocument(Extended);
        var before = extended.Clone();
        extended.SetName(IoNameDatSection.ExIn, 1, "EXT");
        Assert.False(extended.HasSystemEdits(before));
        extended.SetName(IoNameDatSection.Aux, 1, "AUX");
        Assert.True(extended.HasSystemEdits(before));

        document.SetName(IoNameDatSection.SpecificIn, 1, "SPECIFIC");
        // With includeSystem set, the SpecificIn and ExIn edits reach relays 40010 and 20010 as
        // well.
        document.ApplyEditsTo(names, previous, includeSystem: true);
        Assert.Equal("SPECIFIC", names.RelayDisplay(40010));
        Assert.Equal("EXT", names.RelayDisplay(20010));
    }

    [Fact]
    public void DocumentFillsBackFromANameTable()
    {
        var names = new NameTable();
        names.SetRelay(10, "A", "");
        names.SetRelay(20031, "B", "");
        names.SetRelay(70010, "", "AUX ONLY");

        // FromNameTable fills In to the 16 points asked for. Point 2 takes its name from the
        // mirror relay 20031, and relay 70010 is not in In.
        var document = IoNameDatDocument.FromNameTable(names, 16);
        Assert.Equal(["A", "B", ""], document.In.Take(3));
        Assert.Equal(16, document.In.Count);

        var synced = new IoNameDatDocument();
        synced.SyncUserIoFromNameTable(names);
        Assert.Equal(IoNameDatDocument.DefaultPointCount, synced.In.Count);
        Assert.Equal("B", synced.GetName(IoNameDatSection.In, 2));

        var merged = new IoNameDatDocument();
        merged.SetName(IoNameDatSection.In, 1, "KEEP");
        // A merge into an empty document grows In only as far as the last named point, two here.
        // By default it keeps KEEP, and with onlyFillEmpty false it overwrites it.
        merged.MergeFromNameTable(names);
        Assert.Equal(["KEEP", "B"], merged.In);
        merged.MergeFromNameTable(names, onlyFillEmpty: false);
        Assert.Equal(["A", "B"], merged.In);
    }

    [Fact]
    public void NamFileWritesBackWhatItParsed()
    {
        // A .NAM file is a //TYPE line followed by one line per relay (#) or register (M) with
        // short and long names. Entries with only one of the two names are kept.
        const string text = "//TYPE HANDLING\r\n#00010,START,Start button\r\n#70010,,Aux done\r\nM000,TIMER1,\r\nM010,,Count\r\n";
        var path = TestFiles.Write(TestFiles.NewFolder(), "HANDLING.NAM", text);
        var names = NamParser.ParseFile(path);
        Assert.Equal("HANDLING", names.Type);
        Assert.Equal(("START", "Start button"), (names.RelayDisplay(10), names.RelayComment(10)));
        Assert.Equal(("", "Count"), (names.RegisterDisplay(10), names.RegisterComment(10)));
        Assert.Equal(text, NamWriter.Write(names));

        // An entry whose names are blank or only spaces is not written. Commas are removed from
        // names so the fields stay in place: "A,B" becomes "AB".
        names.SetRelay(20, "", " ");
        names.SetRegister(1, "A,B", "");
        Assert.DoesNotContain("#00020", NamWriter.Write(names));
        Assert.Contains("\r\nM001,AB,\r\n", NamWriter.Write(names));
    }

    [Fact]
    public void LabelsGoWhereTheRelayKeepsThem()
    {
        var names = new NameTable();
        names.SetRelay(10, "", "start comment");
        // The label becomes the short name of relay 10 and loses its comma. The existing comment
        // stays.
        names.SetLabel(Operand.Relay(10), "GO,");
        Assert.Equal(("GO", "start comment"), (names.RelayDisplay(10), names.RelayComment(10)));

        // Relay 70010 keeps its label in the comment field, and its short name stays empty.
        // Clearing the label removes the entry.
        names.SetRelayLabel(70010, "DONE");
        Assert.Equal(("", "DONE"), (names.RelayDisplay(70010), names.RelayComment(70010)));
        Assert.Equal("DONE", names.LabelFor(Operand.Relay(70010)));
        Assert.Equal("", names.NameFor(Operand.Relay(70010)));
        names.SetRelayLabel(70010, "");
        Assert.Null(names.FindRelay(70010));

        names.SetRegisterLabel(5, "COUNT");
        names.SetRegister(6, "", "old");
        names.SetRegisterLabel(6, "NEW");
        Assert.Equal(("COUNT", "NEW"), (names.LabelFor(Operand.Register(5)), names.LabelFor(Operand.Register(6))));
        names.SetRegisterLabel(5, "");
        Assert.Null(names.FindRegister(5));
        // A constant has no name slot. The 2 entries left are relay 10 and register 6.
        names.SetLabel(Operand.Constant(5), "IGNORED");
        Assert.Equal(2, names.Relays.Count + names.Registers.Count);
    }

    [Fact]
    public void MergesFillOrReplaceNames()
    {
        var catalog = new NameTable { Type = "ARC" };
        catalog.SetRelay(10, "CAT IN", "");
        catalog.SetRelay(70010, "CAT AUX", "");
        catalog.SetRegister(1, "CAT REG", "");
        var names = new NameTable();
        names.SetRelay(10, "MINE", "");
        names.SetRelay(70010, "OLD AUX", "");

        // By default the merge fills only empty entries, so just register 1 is added. The table
        // type is still taken from the catalog.
        Assert.Equal(1, names.MergeFrom(catalog));
        Assert.Equal(("MINE", "CAT REG", "ARC"), (names.RelayDisplay(10), names.RegisterDisplay(1), names.Type));
        // MergeNonUserIoFrom replaces only names outside user I/O: 70010 changes and relay 10 does
        // not.
        Assert.Equal(1, names.MergeNonUserIoFrom(catalog));
        Assert.Equal(("MINE", "CAT AUX"), (names.RelayDisplay(10), names.RelayDisplay(70010)));
        Assert.Equal(3, names.MergeFrom(catalog, onlyFillEmpty: false));
        Assert.Equal("CAT IN", names.RelayDisplay(10));
    }

    [Fact]
    public void IoClassNamesAreasAndConvertsPoints()
    {
        Assert.Equal(["GP Input", "Network Input", "External Input", "Control Status", "Pseudo Input", "I/O", "Analog In", "System Register"],
            new[] { IoClass.Name(10), IoClass.Name(27000), IoClass.Name(26000), IoClass.Name(80010), IoClass.Name(87010), IoClass.Name(-1),
                IoClass.Name(Operand.Register(600)), IoClass.Name(Operand.Register(640)) });
        // Points are counted from 1 with eight per byte. Point 12 is byte offset 1, bit 3, so area
        // 3 gives 3001 + 1 = 3002 and relay 30023.
        Assert.Equal(30023, IoClass.PointToRelay(3, 12));
        Assert.Equal(-1, IoClass.PointToRelay(0, 0));
        Assert.True(IoClass.TryRelayToPoint(30023, out var area, out var point));
        Assert.Equal((3, 12), (area, point));
        // 18 has a last digit of 8 and 10000 is refused, so neither maps to a point.
        Assert.False(IoClass.TryRelayToPoint(18, out _, out _));
        Assert.False(IoClass.TryRelayToPoint(10000, out _, out _));
        Assert.True(IoClass.IsLadderWritable(70010));
        Assert.False(IoClass.IsLadderWritable(10010));
        Assert.StartsWith("GP Output relays", IoClass.WriteOwner(10010));
        // The same relay maps differently. As IONAME.DAT it is the Out mirror at point 1. As a
        // .NAM relay it is ExOut point 17, because (3003 - 3001) × 8 + 1 = 17.
        Assert.True(IoNameDatDocument.TryMapRelay(30030, out var section, out point));
        Assert.Equal((IoNameDatSection.Out, 1), (section, point));
        Assert.True(IoNameDatDocument.TryMapNamRelay(30030, out section, out point));
        Assert.Equal((IoNameDatSection.ExOut, 17), (section, point));
    }

    [Fact]
    public void MirrorCopiesLabelsAcrossLinkedRelays()
    {
        // GSTR/GOUT links byte 0002 to byte 1002, and BMOV links bytes 0003 and 1003.
        var program = CioParser.Parse("PART 1\nPART 2\nGSTR #00020\nGOUT #10020\nSTR #00010\nBMOV #00030,2,#10030\nEND\n");
        var names = program.Names;
        names.SetRelay(20, "PART A", "");
        names.SetRelay(10021, "PART B", "");
        names.SetRelay(30, "BLOCK", "");
        names.SetRelay(10031, "KEEP", "");
        names.SetRelay(31, "", "comment only");
        names.SetRelay(70010, "WORK OK", "WORK OK (IN047)");
        names.SetRelay(70011, "OT001", "");
        names.SetRelay(70012, "IN０４７", "");

        // The names are copied in both directions: 20 to 10020, 10021 to 21, and 30 to 10030.
        // Relay 31 has only a comment, so KEEP is not overwritten. IN047 in the comment of 70010
        // names relay 66, which is byte 0006, bit 6. OT001 names relay 10010. That makes five
        // copies, and a second run finds nothing left to copy.
        Assert.Equal(5, IoNameMirror.Apply(program));
        Assert.Equal(("PART A", "PART B", "BLOCK"), (names.RelayDisplay(10020), names.RelayDisplay(21), names.RelayDisplay(10030)));
        Assert.Equal(("", "KEEP"), (names.RelayDisplay(31), names.RelayDisplay(10031)));
        Assert.Equal(("WORK OK", "OT001"), (names.RelayDisplay(66), names.RelayDisplay(10010)));
        Assert.Equal(0, IoNameMirror.Apply(program));
    }
}
