/*
 * Exercises CellWorkspace and CellSession against a new workspace folder for each test. Most tests
 * begin with SavedCell, which creates a cell and saves the sample program with two extra relay
 * labels plus a small IONAME.DAT. The tests then check the working files, the snapshot timeline,
 * the last pull, save and export pointers, diffs, restores, and the one-time move of the legacy
 * store.
 */
using LadderEditor.Core.Config;
using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;
using LadderEditor.Core.Versioning;

namespace LadderEditor.Core.Tests;

public sealed class CellWorkspaceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// releases the workspace afterwards.
    /// </summary>
    private readonly CellWorkspace _workspace = new(TestFiles.NewFolder());

    public void Dispose() => _workspace.Dispose();

    /// <summary>
    /// The sample is parsed afresh on each call, so edits made in one test never reach another.
    /// Relay 10 gets only a short name and relay 70010 only a long name, which makes two named
    /// entries.
    /// </summary>
    private static CioProgram Program()
    {
        var program = CioParser.Parse(TestFiles.SampleText);
        program.Names.SetRelay(10, "START", "");
        program.Names.SetRelay(70010, "", "AUX");
        return program;
    }

    private static IoNameDatDocument Dat() => IoNameDatParser.ParseDocument("/IONAME\r\n//IN\r\nSTART,STOP\r\n//OUT\r\nLAMP\r\n");

    private string WorkingFile(int cellId, string name) => Path.Combine(_workspace.GetCell(cellId)!.WorkingDir, name);

    /// <summary>
    /// Creates a Dx200 cell under the given key and saves Program() and Dat() into it, returning
    /// both the cell and the save result.
    /// </summary>
    private (CellRecord Cell, SnapshotWriteResult Save) SavedCell(string key = "cell-a")
    {
        var cell = _workspace.CreateCell(key, ControllerFamily.Dx200);
        return (cell, _workspace.SaveEditor(cell.Id, Program(), Dat()));
    }

    [Fact]
    public void CellsAreCreatedFoundListedAndDeleted()
    {
        // A blank key is rejected. A padded key is trimmed and used as both key and name, and the
        // controller is stored as the family's display name.
        Assert.Throws<ArgumentException>(() => _workspace.CreateCell("  ", ControllerFamily.Dx200));
        var a = _workspace.CreateCell(" Cell-A ", ControllerFamily.Dx200, lastHost: "robot-a");
        Assert.Equal(("Cell-A", "Cell-A", "DX200"), (a.CellKey, a.Name, a.Controller));
        Assert.Equal(CellPaths.WorkingDirectory(_workspace.Root, a.Id), a.WorkingDir);
        Assert.True(Directory.Exists(a.WorkingDir));

        // The lookup finds "Cell-A" from "cell-a" in a different case and updates the existing
        // cell's last host instead of creating a new cell.
        var found = _workspace.FindOrCreateByKey("cell-a", ControllerFamily.Yrc1000, lastHost: "robot-b");
        Assert.Equal((a.Id, "robot-b"), (found.Id, found.LastHost));
        // A name whose key is already taken gets a dash and six hex digits appended to form a new
        // key.
        var named = _workspace.CreateNamedCell("Cell-A", ControllerFamily.Dx100);
        Assert.Matches("^Cell-A-[0-9a-f]{6}$", named.CellKey);
        Assert.Equal(("Cell-A", "DX100"), (named.Name, named.Controller));
        Assert.Equal(2, _workspace.ListCells().Count);
        // A file inside a working folder maps to its cell, while the workspace root maps to no
        // cell.
        Assert.Equal(a.Id, _workspace.FindByWorkingPath(Path.Combine(a.WorkingDir, "CIOPRG.LST"))!.Id);
        Assert.Null(_workspace.FindByWorkingPath(_workspace.Root));

        var save = _workspace.SaveEditor(a.Id, Program(), Dat());
        _workspace.SaveEditor(named.Id, Program(), Dat());
        // Right after saving, no cell is dirty. Appending a single line ending to a working file
        // is enough to make it dirty.
        Assert.All(_workspace.ListSummaries(), s => Assert.False(s.Dirty));
        File.AppendAllText(WorkingFile(a.Id, "CIOPRG.LST"), "\r\n");
        Assert.Equal("dirty", _workspace.ListSummaries().Single(s => s.Id == a.Id).DirtyLabel);

        // Deleting a cell removes its record, its folder and its timeline, but the blobs it saved
        // stay readable by hash. A second delete throws.
        _workspace.DeleteCell(a.Id);
        Assert.Null(_workspace.GetCell(a.Id));
        Assert.False(Directory.Exists(CellPaths.CellDirectory(_workspace.Root, a.Id)));
        Assert.Empty(_workspace.Timeline(a.Id));
        Assert.All(save.Files, f => Assert.NotEmpty(_workspace.ReadBlob(f.Sha256)));
        Assert.Throws<InvalidOperationException>(() => _workspace.DeleteCell(a.Id));
    }

    [Fact]
    public void SaveWritesTheThreeFilesAndOneSnapshot()
    {
        var (cell, save) = SavedCell();
        Assert.Equal(["CIOPRG.LST", "HANDLING.NAM", "IONAME.DAT"], Directory.GetFiles(cell.WorkingDir).Select(Path.GetFileName).Order());
        Assert.Equal("save", save.Snapshot.Trigger);
        // Each file reports the count for its kind: 5 rungs for CIO, 2 labels for NAM (the two set
        // by Program()) and 1 for IONAME.DAT. The ?? chain picks whichever count is set.
        Assert.Equal([(CellFileKind.Cio, 5), (CellFileKind.Nam, 2), (CellFileKind.Ioname, 1)],
            save.Files.OrderBy(f => f.Kind).Select(f => (f.Kind, f.RungCount ?? f.NamedCount ?? -1)));
        Assert.Equal(save.Snapshot.Id, _workspace.GetCell(cell.Id)!.LastSaveId);
        // Saving unchanged content returns the same snapshot id and adds nothing to the timeline.
        Assert.Equal(save.Snapshot.Id, _workspace.SaveEditor(cell.Id, Program(), Dat()).Snapshot.Id);
        Assert.Single(_workspace.Timeline(cell.Id));

        // The NAM file is rewritten with LF-only line endings. The test expects a save with
        // unchanged labels to leave those bytes as they are, and the save to point SourcePath at
        // the working CIO.
        var nam = WorkingFile(cell.Id, "HANDLING.NAM");
        var panelBytes = File.ReadAllBytes(nam).Where(b => b != '\r').ToArray();
        File.WriteAllBytes(nam, panelBytes);
        var program = Program();
        _workspace.SaveEditor(cell.Id, program, Dat());
        Assert.Equal(panelBytes, File.ReadAllBytes(nam));
        Assert.Equal(WorkingFile(cell.Id, "CIOPRG.LST"), program.SourcePath);
        // A real label change does rewrite the NAM file.
        program.Names.SetRelay(11, "STOP", "");
        _workspace.SaveEditor(cell.Id, program, Dat());
        Assert.Contains("#00011,STOP,", File.ReadAllText(nam));
    }

    [Fact]
    public void PullRecordsTheReceivedFilesAndMovesLastPull()
    {
        var (source, _) = SavedCell("source");
        var cell = _workspace.CreateCell("robot", ControllerFamily.Dx200);
        Assert.Equal("No last pull", _workspace.WorkingVsLastPull(cell.Id).Summary);

        var pull = _workspace.PullFiles(cell.Id, _workspace.ReadWorkingFiles(source.Id), "hses", "hses://robot-a");
        var record = _workspace.GetCell(cell.Id)!;
        Assert.Equal((pull.Snapshot.Id, "hses", "robot-a"), (record.LastPullId, record.LastPullVia, record.LastHost));
        // The summary shows the via tag upper-cased and the pull time in local HH:mm. Any working
        // change, even a trailing line ending, makes it name the differing file kind.
        Assert.Equal($"Working matches last pull (HSES {pull.Snapshot.CreatedAt.ToLocalTime():HH:mm})", _workspace.WorkingVsLastPull(cell.Id).Summary);
        File.AppendAllText(WorkingFile(cell.Id, "CIOPRG.LST"), "\r\n");
        Assert.Equal("Working differs from last pull (CIO)", _workspace.WorkingVsLastPull(cell.Id).Summary);

        var usb = TestFiles.NewFolder();
        // The simulated USB folder lacks the NAM file and has an unrelated text file. The import
        // takes only the recognised cell files, reports the previous last pull and keeps the last
        // host.
        _workspace.CopyWorkingTo(source.Id, usb);
        File.Delete(Path.Combine(usb, "HANDLING.NAM"));
        TestFiles.Write(usb, "README.TXT", "not a cell file");
        var imported = _workspace.ImportDirectory(cell.Id, usb, "usb", "usb://E:");
        Assert.Equal(["CIOPRG.LST", "IONAME.DAT"], imported.Files.Select(f => f.Filename).Order());
        Assert.Equal(pull.Snapshot.Id, imported.PreviousLastPullId);
        record = _workspace.GetCell(cell.Id)!;
        Assert.Equal((imported.Snapshot.Id, "usb", "robot-a"), (record.LastPullId, record.LastPullVia, record.LastHost));
    }

    [Fact]
    public void ExportCopiesTheWorkingFilesAndMovesLastExport()
    {
        var empty = _workspace.CreateCell("empty", ControllerFamily.Dx200);
        // A cell with no working files cannot be exported.
        Assert.Throws<InvalidOperationException>(() => _workspace.ExportToUsb(empty.Id, TestFiles.NewFolder(), false));

        var (cell, save) = SavedCell();
        var usb = TestFiles.NewFolder();
        // Exporting unchanged working files reuses the last save snapshot. After a working change,
        // the export gets its own snapshot whose source drops the trailing slash given with the
        // target folder.
        Assert.Equal(save.Snapshot.Id, _workspace.ExportToUsb(cell.Id, usb, false).Snapshot.Id);
        File.AppendAllText(WorkingFile(cell.Id, "CIOPRG.LST"), "\r\n");
        var export = _workspace.ExportToUsb(cell.Id, usb + "/", false);

        Assert.Equal(("export", "usb://" + usb), (export.Snapshot.Trigger, export.Snapshot.Source));
        // The note lists each file name followed by the first eight hex characters of its hash.
        Assert.Contains("CIOPRG.LST " + export.Files.Single(f => f.Kind == CellFileKind.Cio).Sha256[..8], export.Snapshot.Note);
        Assert.Equal(export.Snapshot.Id, _workspace.GetCell(cell.Id)!.LastExportId);
        // The exported bytes are expected both in the target folder and in the cell's
        // UsbLastDirectory.
        var working = File.ReadAllBytes(WorkingFile(cell.Id, "CIOPRG.LST"));
        Assert.Equal(working, File.ReadAllBytes(Path.Combine(usb, "CIOPRG.LST")));
        Assert.Equal(working, File.ReadAllBytes(Path.Combine(CellPaths.UsbLastDirectory(_workspace.Root, cell.Id), "CIOPRG.LST")));
        // The first export, which reused the save snapshot, shows as an Export badge on that
        // snapshot's card.
        Assert.Equal(["Export"], _workspace.ListHistoryCards(cell.Id).Single(c => c.Primary.Id == save.Snapshot.Id).Badges);
    }

    [Fact]
    public void HistoryAndDiffCompareTheVersions()
    {
        // Pulling the cell's own unchanged working files attaches a Pull badge to the first save's
        // card. The cards list the newest first.
        var (cell, first) = SavedCell();
        _workspace.PullFiles(cell.Id, _workspace.ReadWorkingFiles(cell.Id), "hses", "hses://robot-a");
        var program = Program();
        // Removing user rung 1 shifts the later rungs up, and the diff compares by index. Of the
        // four rungs 0 to 3, rungs 1 and 2 show as modified and rung 3 as removed.
        program.UserRungs.RemoveAt(1);
        program.Names.SetRelay(10, "GO", "");
        program.Names.SetRelay(11, "STOP", "");
        var second = _workspace.SaveEditor(cell.Id, program, Dat());

        var cards = _workspace.ListHistoryCards(cell.Id);
        Assert.Equal([(second.Snapshot.Id, ""), (first.Snapshot.Id, "Pull")], cards.Select(c => (c.Primary.Id, string.Join(",", c.Badges))));

        var diff = _workspace.Diff(cell.Id, CellRef.Snapshot(first.Snapshot.Id), CellRef.LastSave);
        Assert.Equal(new[]
        {
            "Cio Modified USER 1", "Cio Modified USER 2", "Cio Removed USER 3",
            "Nam Modified #00010 START, -> GO,", "Nam Added #00011  -> STOP,",
            "Ioname Modified IN 0 START -> GO", "Ioname Added IN 1  -> STOP",
        }, diff.Semantic.Select(e => e.FileKind == CellFileKind.Cio
            ? $"{e.FileKind} {e.Change} {e.Key}"
            : $"{e.FileKind} {e.Change} {e.Key} {e.LeftText} -> {e.RightText}"));
        // A CIO entry's text is its rung's instructions, one mnemonic per line, joined with \n.
        Assert.Equal("STR #00013\nSTR #00014\nCNT M001,5\nOUT #70011", diff.Semantic[0].RightText);
        Assert.Equal("#00011", diff.Semantic[^1].Addr);
        Assert.Equal(("Snapshot " + first.Snapshot.Id, "Last save"), (diff.LeftLabel, diff.RightLabel));
        // The raw diff is a unified diff whose headers carry each side's label and the file name.
        Assert.Contains("--- Snapshot " + first.Snapshot.Id + " CIOPRG.LST\n+++ Last save CIOPRG.LST\n@@ -16,", diff.RawUnified);
        Assert.Contains("\n-STR #10010\n+STR #00013\n", diff.RawUnified);

        // Working still equals the last save, so last pull against working shows the same three
        // CIO changes, and last save against working shows none. With no export yet, every entry
        // against the last export is Added.
        Assert.Equal(3, _workspace.Diff(cell.Id, CellRef.LastPull, CellRef.Working).Semantic.Count(e => e.FileKind == CellFileKind.Cio));
        Assert.Empty(_workspace.Diff(cell.Id, CellRef.LastSave, CellRef.Working).Semantic);
        Assert.All(_workspace.Diff(cell.Id, CellRef.LastExport, CellRef.Working).Semantic, e => Assert.Equal(DiffChangeKind.Added, e.Change));
    }

    [Fact]
    public void RestoreBringsBackAFileOrARung()
    {
        var (cell, first) = SavedCell();
        var cio = WorkingFile(cell.Id, "CIOPRG.LST");
        File.WriteAllText(cio, File.ReadAllText(cio).Replace("AND-NOT #00012", "AND-NOT #00015"));

        // The edited working CIO is first kept as a pre_restore snapshot whose source names the
        // snapshot and file kind. Then the snapshot's bytes are written back. An unknown snapshot
        // id throws.
        var pre = _workspace.RestoreFile(cell.Id, first.Snapshot.Id, CellFileKind.Cio, false);
        Assert.Equal(("pre_restore", $"restore://{first.Snapshot.Id}/cio"), (pre.Snapshot.Trigger, pre.Snapshot.Source));
        Assert.Equal(_workspace.ReadBlob(first.Files.Single(f => f.Kind == CellFileKind.Cio).Sha256), File.ReadAllBytes(cio));
        Assert.Throws<InvalidOperationException>(() => _workspace.RestoreFile(cell.Id, 999, CellFileKind.Cio, false));

        // UserRungs lists the first instruction of each user rung in the working CIO. Edit parses
        // the working CIO, applies the change and writes it back.
        string[] UserRungs() => CioParser.ParseFile(cio).UserRungs.Select(r => r.Instructions[0].ToMnemonic()).ToArray();
        void Edit(Action<CioProgram> edit)
        {
            var program = CioParser.ParseFile(cio);
            edit(program);
            CioWriter.WriteFile(program, cio);
        }

        // A changed rung 0 is put back in place.
        Edit(p => p.UserRungs[0].Instructions[0] = CioParser.ParseInstruction("STR #00099"));
        _workspace.RestoreUserRung(cell.Id, first.Snapshot.Id, 0);
        Assert.Equal(["STR #00010", "STR #10010", "STR #00013", "GSTR #00020"], UserRungs());

        // A removed rung 1 is inserted again, so the list is back to four rungs.
        Edit(p => p.UserRungs.RemoveAt(1));
        _workspace.RestoreUserRung(cell.Id, first.Snapshot.Id, 1);
        Assert.Equal(["STR #00010", "STR #10010", "STR #00013", "GSTR #00020"], UserRungs());

        // A fifth rung that the snapshot lacks is removed by restoring index 4, while index 9,
        // beyond both versions, throws.
        Edit(p => p.UserRungs.Add(p.UserRungs[0].Clone()));
        _workspace.RestoreUserRung(cell.Id, first.Snapshot.Id, 4);
        Assert.Equal(4, UserRungs().Length);
        Assert.Throws<InvalidOperationException>(() => _workspace.RestoreUserRung(cell.Id, first.Snapshot.Id, 9));
        Assert.Contains(_workspace.Timeline(cell.Id), s => s.Source == $"restore://{first.Snapshot.Id}/user-rung/5");

        // An empty working folder has nothing to keep: the file comes back all the same.
        foreach (var file in Directory.GetFiles(cell.WorkingDir)) File.Delete(file);
        // The returned snapshot is the source snapshot itself, not a new pre_restore one.
        Assert.Equal(first.Snapshot.Id, _workspace.RestoreFile(cell.Id, first.Snapshot.Id, CellFileKind.Cio, false).Snapshot.Id);
        Assert.True(File.Exists(cio));
    }

    [Fact]
    public void DeletedSnapshotHandsItsPointersToTheNextOfItsKind()
    {
        var (cell, firstSave) = SavedCell();
        // Both pulls carry only a NAM file, first via usb and then via hses. Setting Key to 1
        // changes the CIO, so the second save makes a new snapshot.
        var firstPull = _workspace.PullFiles(cell.Id, [new WorkingFileBytes(CellFileKind.Nam, "A.NAM", "//TYPE A\r\n"u8.ToArray())], "usb", "usb://E:");
        var secondPull = _workspace.PullFiles(cell.Id, [new WorkingFileBytes(CellFileKind.Nam, "A.NAM", "//TYPE B\r\n"u8.ToArray())], "hses", "hses://robot-a");
        var program = Program();
        program.Key = 1;
        var secondSave = _workspace.SaveEditor(cell.Id, program, Dat());

        // Deleting the second pull hands the last pull and its via back to the first pull and
        // leaves the last save alone. Deleting the second save hands the last save back to the
        // first save and names the first pull as the next snapshot to compare.
        var deleted = _workspace.DeleteSnapshot(cell.Id, secondPull.Snapshot.Id);
        Assert.Equal((firstPull.Snapshot.Id, secondSave.Snapshot.Id), (deleted.LastPullId, deleted.LastSaveId));
        Assert.Equal("usb", _workspace.GetCell(cell.Id)!.LastPullVia);
        deleted = _workspace.DeleteSnapshot(cell.Id, secondSave.Snapshot.Id);
        Assert.Equal((firstPull.Snapshot.Id, firstSave.Snapshot.Id), (deleted.LastPullId, deleted.LastSaveId));
        Assert.Equal(firstPull.Snapshot.Id, deleted.NextCompareId);

        // A snapshot of another cell cannot be deleted through this cell and stays in the store.
        var (other, otherSave) = SavedCell("other");
        Assert.Throws<InvalidOperationException>(() => _workspace.DeleteSnapshot(cell.Id, otherSave.Snapshot.Id));
        Assert.NotNull(_workspace.Store.GetSnapshot(otherSave.Snapshot.Id));
    }

    [Fact]
    public void SessionOpensCellsAndReportsStatus()
    {
        var session = new CellSession(_workspace);
        // Before any cell is open, the status line shows a default hint, or the given text after
        // "No cell —". Opening an unknown id throws.
        Assert.Throws<InvalidOperationException>(() => session.Open(999));
        Assert.Equal("No cell — File → Open cell…", session.StatusLine());
        Assert.Equal("No cell — Monitoring", session.StatusLine("Monitoring"));

        // CreateEmpty opens the new cell and stamps LastOpenedAt. The status line joins name,
        // display name, host, pull state and the given text with " · ".
        var cell = session.CreateEmpty("Line 1", ControllerFamily.Dx100, "robot-a");
        Assert.NotNull(cell.LastOpenedAt);
        Assert.Equal("Line 1 · DX100 · robot-a · No last pull · Monitoring", session.StatusLine("Monitoring"));
        session.Clear();
        Assert.Equal(cell.Id, session.Open(cell.Id).Id);

        var program = CioParser.Parse(TestFiles.SampleText);
        // The sample program is named HANDLING. A program named "user" with an empty CIOAP gets
        // "Untitled".
        Assert.Equal("HANDLING", CellSession.CellName(program));
        (program.Name, program.Cioap) = ("user", "");
        Assert.Equal("Untitled", CellSession.CellName(program));

        // Input is trimmed and the port defaults to 10040. A valid ":port" suffix is split off. An
        // out-of-range port keeps the whole text as the host with the default port. Blank input
        // fails.
        Assert.Equal((true, "robot-a", 10040), (CellSession.TryParseHost(" robot-a ", out var host, out var port), host, port));
        Assert.Equal((true, "robot-a", 10041), (CellSession.TryParseHost("robot-a:10041", out host, out port), host, port));
        Assert.Equal((true, "robot-a:99999", 10040), (CellSession.TryParseHost("robot-a:99999", out host, out port), host, port));
        Assert.False(CellSession.TryParseHost(" ", out _, out _));
        // Neither null nor the workspace root counts as removable.
        Assert.False(CellSession.IsRemovablePath(null));
        Assert.False(CellSession.IsRemovablePath(_workspace.Root));
    }

    [Fact]
    public void DefaultWorkspaceMovesTheLegacyStoreOnce()
    {
        using var machine = new TestFiles.Machine();
        using (var legacy = new CellWorkspace(CellPaths.LegacyRoot))
            legacy.CreateCell("legacy", ControllerFamily.Dx200);

        // A move that fails leaves the legacy store in use; the next start moves it.
        string blocked = CellPaths.DatabasePath(CellPaths.DefaultRoot);
        // A directory at the default database path blocks the move, so OpenDefault stays at the
        // local data root and still finds the legacy cell.
        Directory.CreateDirectory(blocked);
        using (var opened = CellWorkspace.OpenDefault())
            Assert.Equal((AppInfo.LocalDataRoot(), true), (opened.Root, opened.FindByCellKey("legacy") is not null));
        // With the block gone, the next open moves the store to the Documents root, keeping the
        // cell and its working folder.
        Directory.Delete(blocked);

        using (var opened = CellWorkspace.OpenDefault())
        {
            Assert.Equal(AppInfo.DocumentsRoot(), opened.Root);
            Assert.NotNull(opened.FindByCellKey("legacy"));
            Assert.True(Directory.Exists(opened.GetCell(opened.FindByCellKey("legacy")!.Id)!.WorkingDir));
        }

        // The legacy database is gone after the move. A legacy store created again later is not
        // moved and keeps its database, so the move happens only once.
        Assert.False(File.Exists(CellPaths.DatabasePath(CellPaths.LegacyRoot)));
        using (var again = new CellWorkspace(CellPaths.LegacyRoot))
            again.CreateCell("second", ControllerFamily.Dx200);
        using (var opened = CellWorkspace.OpenDefault())
            Assert.Null(opened.FindByCellKey("second"));
        Assert.True(File.Exists(CellPaths.DatabasePath(CellPaths.LegacyRoot)));
    }
}
