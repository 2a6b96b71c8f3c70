using System.Data.Common;
using Microsoft.Data.Sqlite;
using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;

namespace LadderEditor.Core.Versioning;

/// <summary>Folder-canonical cell workspace: working mirror in the folder, immutable history per pull/save.</summary>
public sealed class CellWorkspace : IDisposable
{
    private readonly string _root;
    private readonly CellStore _store;

    public CellWorkspace(string rootDirectory)
    {
        _root = Path.GetFullPath(rootDirectory);
        // The root must exist before CellStore opens its database file inside it.
        Directory.CreateDirectory(_root);
        _store = new CellStore(CellPaths.DatabasePath(_root));
        // Stored working folders are absolute paths. If the workspace root has moved, each cell is
        // re-pointed at the folder under the current root.
        RebaseWorkingDirectories();
    }

    public string Root => _root;
    public CellStore Store => _store;

    public static CellWorkspace OpenDefault()
    {
        // Runs before the store is opened so a database still in the legacy root is moved first
        // and then opened from Documents, instead of an empty database being created there.
        MigrateDefaultStoreToDocuments();
        // A migration that failed leaves the legacy database as the only store. It is opened where
        // it is, so no empty Documents database blocks the migration on the next start.
        bool legacyOnly = File.Exists(CellPaths.DatabasePath(CellPaths.LegacyRoot))
                          && !File.Exists(CellPaths.DatabasePath(CellPaths.DefaultRoot));
        return new CellWorkspace(legacyOnly ? CellPaths.LegacyRoot : CellPaths.DefaultRoot);
    }

    /// <summary>Move the default store from the legacy root to Documents when only the legacy one exists.</summary>
    public static void MigrateDefaultStoreToDocuments()
    {
        string legacy;
        string documents;
        try
        {
            legacy = Path.GetFullPath(CellPaths.LegacyRoot);
            documents = Path.GetFullPath(CellPaths.DefaultRoot);
        }
        catch
        {
            // Any failure here, or in the moves below, leaves the legacy store in place rather
            // than blocking startup.
            return;
        }

        // When both roots resolve to the same folder there is nothing to move. Moving a file onto
        // itself would fail or do nothing.
        if (PathsEqual(legacy, documents)) return;

        string legacyDb = CellPaths.DatabasePath(legacy);
        string documentsDb = CellPaths.DatabasePath(documents);
        string[] sidecarSuffixes = ["-wal", "-shm"];
        // Migrates only when the legacy database exists and the Documents one does not, so an
        // existing Documents store is never overwritten.
        if (!File.Exists(legacyDb) || File.Exists(documentsDb)) return;

        try
        {
            Directory.CreateDirectory(documents);
            // SQLite keeps uncommitted pages in the -wal and -shm sidecars, so they must travel
            // with the database. They go first and the main file goes last. If a move fails
            // partway, the Documents database does not exist yet: sidecars already moved go back,
            // OpenDefault opens the legacy store, and the check above lets the migration run again
            // on the next start.
            foreach (string suffix in sidecarSuffixes)
            {
                string src = legacyDb + suffix;
                if (File.Exists(src))
                    File.Move(src, documentsDb + suffix);
            }

            File.Move(legacyDb, documentsDb);

            string legacyCells = Path.Combine(legacy, CellPaths.CellsFolderName);
            string documentsCells = Path.Combine(documents, CellPaths.CellsFolderName);
            // Cell folders are moved only after the database has landed. An existing Documents
            // cells folder is left untouched.
            if (Directory.Exists(legacyCells) && !Directory.Exists(documentsCells))
                MoveDirectory(legacyCells, documentsCells);
        }
        catch
        {
            foreach (string suffix in sidecarSuffixes)
                if (File.Exists(legacyDb) && File.Exists(documentsDb + suffix) && !File.Exists(legacyDb + suffix))
                    try { File.Move(documentsDb + suffix, legacyDb + suffix); } catch { }
        }
    }

    /// <summary>Point indexed cell working folders at the configured workspace root.</summary>
    private void RebaseWorkingDirectories()
    {
        foreach (CellRecord cell in _store.ListCells())
        {
            string expected = CellPaths.WorkingDirectory(_root, cell.Id);
            // Cells whose stored folder already resolves to the expected path are left alone, so a
            // normal start writes nothing.
            if (PathsEqual(cell.WorkingDir, expected)) continue;

            try
            {
                // A failure for one cell is swallowed so the remaining cells are still rebased.
                _store.SetWorkingDir(cell.Id, expected);
                Directory.CreateDirectory(expected);
            }
            catch
            {
            }
        }
    }

    private static bool PathsEqual(string a, string b)
    {
        // A blank path never counts as equal, so a cell with an empty working_dir is always
        // rebased.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            // Comparison ignores case and a trailing separator. For example, "C:\Cells\" and
            // "c:\cells" compare equal.
            return string.Equals(
                Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void MoveDirectory(string source, string destination)
    {
        try
        {
            // Directory.Move raises IOException across volumes, for example when Documents is
            // redirected to another drive. In that case the tree is copied and then the source is
            // deleted.
            Directory.Move(source, destination);
        }
        catch (IOException)
        {
            CopyDirectory(source, destination);
            Directory.Delete(source, recursive: true);
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        foreach (string dir in Directory.EnumerateDirectories(source))
            CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)));
    }

    public CellRecord CreateCell(string cellKey, ControllerFamily family, string? displayName = null,
        string? lastHost = null)
    {
        string normalized = CellIdentity.NormalizeKey(cellKey);
        if (!CellIdentity.IsValidKey(normalized))
            throw new ArgumentException("Cell ID is required.", nameof(cellKey));

        // The cell id is not known until the row is inserted, so the row starts with a placeholder
        // folder. It is moved to the id-based folder once the id exists.
        string dir = Path.Combine(_root, CellsFolderPending());
        CellRecord row = _store.InsertCell(normalized, string.IsNullOrWhiteSpace(displayName) ? normalized : displayName.Trim(),
            CellFileKinds.ControllerToken(family), dir, null, lastHost);

        string relocated = CellPaths.WorkingDirectory(_root, row.Id);
        Directory.CreateDirectory(relocated);
        // The UsbLast folder is created up front, alongside the working folder.
        Directory.CreateDirectory(CellPaths.UsbLastDirectory(_root, row.Id));

        using SqliteCommand move = _store.Connection.CreateCommand();
        move.CommandText = "UPDATE cell SET working_dir = $dir WHERE id = $id;";
        move.Parameters.AddWithValue("$dir", relocated);
        move.Parameters.AddWithValue("$id", row.Id);
        move.ExecuteNonQuery();

        // Rereads the row so the caller sees the stored working_dir. If the reread returns
        // nothing, the inserted record is patched locally instead.
        return _store.GetCell(row.Id) ?? (row with { WorkingDir = relocated });
    }

    public CellRecord FindOrCreateByKey(string cellKey, ControllerFamily family, string? displayName = null,
        string? lastHost = null)
    {
        string normalized = CellIdentity.NormalizeKey(cellKey);
        if (!CellIdentity.IsValidKey(normalized))
            throw new ArgumentException("Cell ID is required.", nameof(cellKey));

        CellRecord? existing = _store.FindByCellKey(normalized);
        if (existing is not null)
        {
            // Recreates the working folder in case it was removed outside the application.
            Directory.CreateDirectory(existing.WorkingDir);
            if (!string.IsNullOrWhiteSpace(lastHost))
                _store.SetLastHost(existing.Id, lastHost);
            // Rereads the row so a newly set last host is reflected in the returned record.
            return _store.GetCell(existing.Id) ?? existing;
        }

        return CreateCell(normalized, family, displayName, lastHost);
    }

    /// <summary>New cell created without a controller — key derived from name.</summary>
    public CellRecord CreateNamedCell(string displayName, ControllerFamily family, string? lastHost = null)
    {
        string trimmed = (displayName ?? "").Trim();
        if (trimmed.Length == 0) throw new ArgumentException("Cell name is required.", nameof(displayName));
        // If the normalized name is already taken, ReserveKey appends a random suffix.
        return CreateCell(ReserveKey(trimmed), family, trimmed, lastHost);
    }

    public IReadOnlyList<CellSummary> ListSummaries()
    {
        List<CellSummary> summaries = new List<CellSummary>();
        foreach (CellRecord cell in _store.ListCells())
        {
            DateTimeOffset? lastPull = null;
            if (cell.LastPullId is { } pullId)
                lastPull = _store.GetSnapshot(pullId)?.CreatedAt;
            bool dirty = WorkingDirtyVsLastSave(cell.Id);
            summaries.Add(new CellSummary(cell, lastPull, dirty));
        }

        return summaries;
    }

    public void TouchOpened(int cellId) => _store.TouchOpened(cellId);

    public CellRecord? FindByCellKey(string cellKey) => _store.FindByCellKey(cellKey);

    public void DeleteCell(int cellId)
    {
        RequireCell(cellId);
        _store.DeleteCell(cellId);
        string folder = CellPaths.CellDirectory(_root, cellId);
        try
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public CellRecord? GetCell(int id) => _store.GetCell(id);

    public CellRecord? FindByWorkingPath(string path) => _store.FindByWorkingPath(path);

    public IReadOnlyList<CellRecord> ListCells() => _store.ListCells();

    public IReadOnlyList<SnapshotRecord> Timeline(int cellId) => _store.ListSnapshots(cellId);

    /// <summary>History: snapshots with the same program content collapse to one display card.</summary>
    public IReadOnlyList<HistoryCard> ListHistoryCards(int cellId)
    {
        var byFingerprint = new Dictionary<string, List<SnapshotRecord>>(StringComparer.Ordinal);
        var filesById = new Dictionary<int, IReadOnlyList<SnapshotFileRecord>>();
        foreach (SnapshotRecord snapshot in _store.ListSnapshots(cellId))
        {
            IReadOnlyList<SnapshotFileRecord> files = _store.ListSnapshotFiles(snapshot.Id);
            filesById[snapshot.Id] = files;
            // The fingerprint covers kinds and content hashes only, not filenames or triggers.
            // Snapshots with identical content therefore share one card.
            string fingerprint = ContentFingerprint(files);
            if (!byFingerprint.TryGetValue(fingerprint, out List<SnapshotRecord>? group))
            {
                group = new List<SnapshotRecord>();
                byFingerprint[fingerprint] = group;
            }

            group.Add(snapshot);
        }

        var cards = new List<HistoryCard>();
        foreach (List<SnapshotRecord> group in byFingerprint.Values)
        {
            // The primary snapshot prefers any trigger other than pre_restore, then the earliest.
            // A card's date is when that content first appeared, not when it was last restored
            // onto.
            SnapshotRecord primary = group
                .OrderBy(s => s.Trigger == "pre_restore" ? 1 : 0)
                .ThenBy(s => s.CreatedAt)
                .ThenBy(s => s.Id)
                .First();
            var badges = new List<string>();
            foreach (SnapshotRecord snapshot in group.OrderBy(s => s.CreatedAt).ThenBy(s => s.Id))
            {
                // A pre_restore member always shows "restored onto this". Other members add their
                // trigger label only when they are not the primary.
                if (snapshot.Trigger == "pre_restore")
                    AddBadge(badges, "restored onto this");
                else if (snapshot.Id != primary.Id)
                    AddBadge(badges, HistoryCardLabel(snapshot.Trigger));

                foreach (string extra in SplitLabels(snapshot.Labels))
                    AddBadge(badges, extra);
            }

            cards.Add(new HistoryCard(primary, filesById[primary.Id], badges));
        }

        // Newest cards come first. Id breaks ties when timestamps are equal.
        return cards.OrderByDescending(card => card.Primary.CreatedAt)
            .ThenByDescending(card => card.Primary.Id)
            .ToList();
    }

    public IReadOnlyDictionary<CellFileKind, string> WorkingHashes(int cellId)
    {
        return ReadWorkingFiles(cellId).ToDictionary(f => f.Kind, f => ContentHash.Sha256Hex(f.Bytes));
    }

    public IReadOnlyList<SnapshotFileRecord> SnapshotFiles(int snapshotId) => _store.ListSnapshotFiles(snapshotId);

    public byte[] ReadBlob(string sha256)
    {
        if (!_store.TryGetBlob(sha256, out byte[] bytes))
            throw new FileNotFoundException("Blob " + sha256);
        return bytes;
    }

    public IReadOnlyList<WorkingFileBytes> ReadWorkingFiles(int cellId)
    {
        CellRecord cell = RequireCell(cellId);
        var result = new List<WorkingFileBytes>();
        // A missing working folder yields an empty list rather than an exception.
        if (!Directory.Exists(cell.WorkingDir)) return result;

        foreach (string path in Directory.EnumerateFiles(cell.WorkingDir))
        {
            // Files whose names are not a recognised kind are ignored everywhere the working
            // folder is read.
            CellFileKind? kind = CellFileKinds.FromFileName(path);
            if (kind is null) continue;
            string name = Path.GetFileName(path);
            result.Add(new WorkingFileBytes(kind.Value, name, File.ReadAllBytes(path)));
        }

        return result;
    }

    public string? WorkingPath(int cellId, CellFileKind kind)
    {
        CellRecord cell = RequireCell(cellId);
        if (!Directory.Exists(cell.WorkingDir)) return null;
        // If several files map to the same kind, whichever the enumeration yields first is
        // returned.
        return Directory.EnumerateFiles(cell.WorkingDir)
            .FirstOrDefault(path => CellFileKinds.FromFileName(path) == kind);
    }

    public bool WorkingDirtyVsLastSave(int cellId)
    {
        CellRecord cell = RequireCell(cellId);
        // Before any save exists, the cell is dirty exactly when the working folder has recognised
        // files.
        if (cell.LastSaveId is null)
            return ReadWorkingFiles(cellId).Count > 0;

        IReadOnlyList<WorkingFileBytes> working = ReadWorkingFiles(cellId);
        IReadOnlyList<SnapshotFileRecord> saved = _store.ListSnapshotFiles(cell.LastSaveId.Value);
        return !HashesMatch(working, saved);
    }

    public WorkingStatus WorkingVsLastPull(int cellId)
    {
        CellRecord cell = RequireCell(cellId);
        if (cell.LastPullId is null)
            return new WorkingStatus { MatchesLastPull = false };

        SnapshotRecord? pull = _store.GetSnapshot(cell.LastPullId.Value);
        IReadOnlyList<WorkingFileBytes> working = ReadWorkingFiles(cellId);
        IReadOnlyList<SnapshotFileRecord> pulled = _store.ListSnapshotFiles(cell.LastPullId.Value);
        var diff = new List<CellFileKind>();
        // Only these three kinds are compared. A kind missing on both sides counts as matching,
        // and a kind missing on one side counts as differing.
        foreach (CellFileKind kind in new[] { CellFileKind.Cio, CellFileKind.Nam, CellFileKind.Ioname })
        {
            WorkingFileBytes? work = working.FirstOrDefault(f => f.Kind == kind);
            SnapshotFileRecord? snap = pulled.FirstOrDefault(f => f.Kind == kind);
            if (work is null && snap is null) continue;
            if (work is not null && snap is not null && ContentHash.Sha256Hex(work.Bytes) == snap.Sha256)
                continue;
            diff.Add(kind);
        }

        return new WorkingStatus
        {
            MatchesLastPull = diff.Count == 0,
            DifferingKinds = diff,
            LastPullAt = pull?.CreatedAt,
            LastPullVia = cell.LastPullVia,
            LastHost = cell.LastHost
        };
    }

    public SnapshotDeleteResult DeleteSnapshot(int cellId, int snapshotId)
    {
        CellRecord cell = RequireCell(cellId);
        SnapshotRecord snapshot = _store.GetSnapshot(snapshotId)
                                  ?? throw new InvalidOperationException("Unknown snapshot " + snapshotId);
        if (snapshot.CellId != cellId)
            throw new InvalidOperationException("Snapshot " + snapshotId + " is not in this cell.");

        // Child snapshots lose their parent link before the row goes, so no snapshot keeps
        // pointing at a deleted id.
        _store.ClearParentReferences(snapshotId);
        _store.DeleteSnapshotRow(snapshotId);

        IReadOnlyList<SnapshotRecord> remaining = _store.ListSnapshots(cellId);
        // Each pointer is kept if it still exists. Otherwise it moves to the first remaining
        // snapshot, in ListSnapshots order, with a matching trigger, or becomes null.
        int? lastPull = Retarget(cell.LastPullId, snapshotId, remaining, "pull");
        int? lastSave = Retarget(cell.LastSaveId, snapshotId, remaining, "save", "manual");
        int? lastExport = Retarget(cell.LastExportId, snapshotId, remaining, "export");
        // The pull method is kept only when the pull pointer did not change. After retargeting, it
        // is derived from the new snapshot's source.
        string? lastPullVia = lastPull is { } preservedPull && preservedPull == (cell.LastPullId ?? -1)
            ? cell.LastPullVia
            : (lastPull is { } fallback ? ViaOf(remaining.First(s => s.Id == fallback)) : null);

        _store.ReplacePointers(cellId, lastPull, lastPullVia, lastSave, lastExport);

        // Picks the first remaining snapshot, in ListSnapshots order, created no later than the
        // deleted one, falling back to the first remaining snapshot. This gives the UI something
        // to select.
        SnapshotRecord? visible = remaining.FirstOrDefault(s => s.CreatedAt <= snapshot.CreatedAt)
                                  ?? remaining.FirstOrDefault();
        return new SnapshotDeleteResult(snapshotId, visible?.Id, lastPull, lastSave, lastExport);
    }

    /// <summary>Canonical save: write working mirror then snapshot. Populates projections in the snapshot.</summary>
    public SnapshotWriteResult SaveEditor(int cellId, CioProgram program, IoNameDatDocument? dat,
        string trigger = "save", string? note = null, string source = "local",
        int? parentId = null)
    {
        IReadOnlyList<WorkingFileBytes> emitted = FileProjections.EmitAll(program, dat);
        // Runs before writing so an unchanged label set keeps the original NAM bytes and filename
        // in both the folder and the snapshot.
        emitted = PreserveUnchangedNam(cellId, emitted);
        WriteWorking(cellId, emitted, replaceMissing: true);

        // Source paths are updated after the write because WriteWorking may have replaced
        // differently named files of the same kind.
        program.SourcePath = WorkingPath(cellId, CellFileKind.Cio);
        program.NameSourcePath = WorkingPath(cellId, CellFileKind.Nam);
        if (dat is not null) dat.SourcePath = WorkingPath(cellId, CellFileKind.Ioname);

        return SnapshotWorking(cellId, trigger, note, source, parentId, receivedOnly: false);
    }

    /// <summary>Write already-loaded document files into the working folder.</summary>
    public void ReplaceWorking(int cellId, IReadOnlyList<WorkingFileBytes> files)
    {
        WriteWorking(cellId, files, replaceMissing: true);
    }

    /// <summary>Commit pulled bytes to the working mirror and history. Snapshot lands before LastPull.</summary>
    public SnapshotWriteResult PullFiles(int cellId, IReadOnlyList<WorkingFileBytes> files, string via,
        string source, string? note = null)
    {
        // Captured before the pointers move, so the new pull's parent and PreviousLastPullId are
        // the prior pull.
        int? parent = RequireCell(cellId).LastPullId;
        // A pull does not delete working files of other names, and the snapshot records only the
        // received files. A partial pull therefore yields a snapshot of just what arrived.
        WriteWorking(cellId, files, replaceMissing: false);
        SnapshotWriteResult result = SnapshotWorking(cellId, "pull", note, source, parent,
            receivedOnly: true, received: files);

        _store.UpdateCellPointers(cellId, result.Snapshot.Id, via, null, null, HostFromSource(source), null, null);

        return result with { PreviousLastPullId = parent };
    }

    /// <summary>Load files from a folder (USB root, exports) as a pull.</summary>
    public SnapshotWriteResult ImportDirectory(int cellId, string directory, string via, string source,
        string? note = null)
    {
        var files = new List<WorkingFileBytes>();
        foreach (string path in Directory.EnumerateFiles(directory))
        {
            CellFileKind? kind = CellFileKinds.FromFileName(path);
            if (kind is null) continue;
            files.Add(new WorkingFileBytes(kind.Value, Path.GetFileName(path), File.ReadAllBytes(path)));
        }

        return PullFiles(cellId, files, via, source, note);
    }

    /// <summary>Copy working files to a drive root, UsbLast, and snapshot as export.</summary>
    public SnapshotWriteResult ExportToUsb(int cellId, string destinationRoot, bool allowModifiedSystem)
    {
        CellRecord cell = RequireCell(cellId);
        IReadOnlyList<WorkingFileBytes> files = ReadWorkingFiles(cellId);
        if (files.Count == 0)
            throw new InvalidOperationException("Working folder has no CIO / NAM / IONAME files to copy.");

        Directory.CreateDirectory(destinationRoot);
        var names = new List<string>();
        foreach (WorkingFileBytes file in files)
        {
            // The drive root is written before UsbLast, so UsbLast reflects only an export whose
            // copy to the drive went through.
            AtomicFile.WriteAllBytes(Path.Combine(destinationRoot, file.Filename), file.Bytes);
            // Each note entry is the filename plus a short hash from FormatSha8, used in the
            // export note.
            names.Add(file.Filename + " " + CellFileKinds.FormatSha8(ContentHash.Sha256Hex(file.Bytes)));
        }

        string usbLast = CellPaths.UsbLastDirectory(_root, cell.Id);
        Directory.CreateDirectory(usbLast);
        foreach (WorkingFileBytes file in files)
            AtomicFile.WriteAllBytes(Path.Combine(usbLast, file.Filename), file.Bytes);

        SnapshotWriteResult result = SnapshotWorking(cellId, "export", string.Join(", ", names),
            "usb://" + destinationRoot.TrimEnd('\\', '/'), cell.LastSaveId, receivedOnly: false);
        _store.UpdateCellPointers(cellId, null, null, null, result.Snapshot.Id, null, null, null);
        return result;
    }

    public SnapshotWriteResult RestoreFile(int cellId, int snapshotId, CellFileKind kind, bool systemUnlocked)
    {
        CellRecord cell = RequireCell(cellId);
        SnapshotRecord source = RequireSnapshot(cellId, snapshotId);
        IReadOnlyList<SnapshotFileRecord> sourceFiles = _store.ListSnapshotFiles(snapshotId);
        SnapshotFileRecord record = sourceFiles.FirstOrDefault(f => f.Kind == kind)
                                    ?? throw new InvalidOperationException("That snapshot does not contain " + kind + ".");

        // Working content is snapshotted before it is overwritten, so the pre-restore state can
        // always be restored. If identical content already exists, that snapshot is labelled
        // instead of a new one being added. An empty working folder has nothing to keep; the
        // result then names the snapshot restored from.
        IReadOnlyList<WorkingFileBytes> working = ReadWorkingFiles(cellId);
        SnapshotWriteResult pre = working.Count == 0
            ? new SnapshotWriteResult(source, sourceFiles)
            : SnapshotWorking(cellId, "pre_restore",
            "Before restore " + DisplayRestoreKind(kind) + " from snapshot " + snapshotId,
            "restore://" + snapshotId + "/" + CellFileKinds.Token(kind), cell.LastSaveId, receivedOnly: true, working);

        byte[] bytes = ReadBlob(record.Sha256);
        // The file is written under the snapshot's filename. A working file of the same kind with
        // a different name is not removed here.
        AtomicFile.WriteAllBytes(Path.Combine(cell.WorkingDir, record.Filename), bytes);
        return pre;
    }

    /// <summary>Replace one user rung from a snapshot into the working CIO.</summary>
    public SnapshotWriteResult RestoreUserRung(int cellId, int snapshotId, int rungNo)
    {
        CellRecord cell = RequireCell(cellId);
        RequireSnapshot(cellId, snapshotId);
        SnapshotFileRecord record = _store.ListSnapshotFiles(snapshotId).FirstOrDefault(f => f.Kind == CellFileKind.Cio)
                                    ?? throw new InvalidOperationException("That snapshot does not contain CIOPRG.LST.");

        string cioPath = WorkingPath(cellId, CellFileKind.Cio)
                         ?? throw new InvalidOperationException("Working folder has no CIOPRG.LST.");

        CioProgram snapshotProgram = CioParser.Parse(TextEncoding.Decode(ReadBlob(record.Sha256)));
        CioProgram working = CioParser.ParseFile(cioPath);

        // A rung present only in working is removed. One present in the snapshot is restored, and
        // one present in neither is rejected. Messages and sources use the 1-based rung number, so
        // rungNo 0 reads as "rung 1".
        bool snapOk = rungNo >= 0 && rungNo < snapshotProgram.UserRungs.Count;
        bool workOk = rungNo >= 0 && rungNo < working.UserRungs.Count;
        if (!snapOk && !workOk)
            throw new InvalidOperationException("Neither snapshot nor working has user rung " + rungNo + ".");

        SnapshotWriteResult result = SnapshotWorking(cellId, "pre_restore",
            "Before restore user rung " + (rungNo + 1) + " from snapshot " + snapshotId,
            "restore://" + snapshotId + "/user-rung/" + (rungNo + 1), cell.LastSaveId, receivedOnly: false);

        if (!snapOk)
            working.UserRungs.RemoveAt(rungNo);
        else
            ApplyRestoredUserRung(working, snapshotProgram, rungNo);

        // Reindex runs after the insert, replace or removal so rung numbering matches the new
        // order before emitting.
        working.Reindex();
        WorkingFileBytes emitted = FileProjections.EmitCio(working);
        AtomicFile.WriteAllBytes(cioPath, emitted.Bytes);
        return result;
    }

    public SnapshotWriteResult SnapshotWorking(int cellId, string trigger, string? note, string source,
        int? parentId, bool receivedOnly, IReadOnlyList<WorkingFileBytes>? received = null)
    {
        // Pulls snapshot exactly the received bytes, and so does a restore, which has read the
        // working folder already. Every other trigger reads the whole working folder.
        IReadOnlyList<WorkingFileBytes> files = receivedOnly && received is not null
            ? received
            : ReadWorkingFiles(cellId);

        if (files.Count == 0)
            throw new InvalidOperationException("Nothing to snapshot.");

        // The fingerprint is "Token(kind):sha256" entries sorted by kind and joined with "|". It
        // is independent of file order and filenames, so saving identical content under another
        // trigger reuses the existing snapshot.
        string fingerprint = ContentFingerprint(files.Select(file => (file.Kind, ContentHash.Sha256Hex(file.Bytes))));
        if (FindSnapshotByFingerprint(cellId, fingerprint) is { } existing)
        {
            // Deduplicated writes only add labels to the existing snapshot and never change its
            // trigger or note.
            if (trigger == "pre_restore")
                _store.AddSnapshotLabel(existing.Id, "restored onto this");
            else if (trigger != existing.Trigger)
                _store.AddSnapshotLabel(existing.Id, HistoryCardLabel(trigger));
            if (!string.IsNullOrWhiteSpace(note) && trigger is "manual" or "save")
                _store.AddSnapshotLabel(existing.Id, note.Trim());

            // A save or manual snapshot of existing content still moves the last-save pointer to
            // it.
            if (trigger is "save" or "manual")
                _store.UpdateCellPointers(cellId, null, null, existing.Id, null, null, null, null);

            return new SnapshotWriteResult(existing, _store.ListSnapshotFiles(existing.Id));
        }

        SnapshotRecord snapshot = _store.InsertSnapshot(cellId, trigger, note, source, parentId);
        var recorded = new List<SnapshotFileRecord>();
        foreach (WorkingFileBytes file in files)
        {
            string sha = ContentHash.Sha256Hex(file.Bytes);
            // Blobs and projections are keyed by content hash, so identical bytes are stored and
            // parsed once across all snapshots.
            _store.InsertBlob(sha, file.Bytes);
            EnsureProjections(sha, file.Kind, file.Bytes);
            // The CIO row records a rung count. The NAM row records a label count, and the IONAME
            // row records the number of slots with a non-empty name.
            var row = new SnapshotFileRecord(snapshot.Id, file.Kind, file.Filename, sha,
                file.Kind == CellFileKind.Cio ? _store.CioRungs(sha).Count : null,
                file.Kind == CellFileKind.Nam ? _store.NamLabels(sha).Count
                    : file.Kind == CellFileKind.Ioname ? _store.IonameSlots(sha).Count(s => !string.IsNullOrEmpty(s.Name))
                    : null);
            _store.InsertSnapshotFile(row);
            recorded.Add(row);
        }

        if (trigger is "save" or "manual")
            _store.UpdateCellPointers(cellId, null, null, snapshot.Id, null, null, null, null);

        return new SnapshotWriteResult(snapshot, recorded);
    }

    public CellDiffResult Diff(int cellId, CellRef left, CellRef right)
    {
        IReadOnlyList<WorkingFileBytes> leftFiles = ResolveFiles(cellId, left);
        IReadOnlyList<WorkingFileBytes> rightFiles = ResolveFiles(cellId, right);

        var entries = new List<CellDiffEntry>();
        var unified = new System.Text.StringBuilder();
        foreach (CellFileKind kind in new[] { CellFileKind.Cio, CellFileKind.Nam, CellFileKind.Ioname })
        {
            WorkingFileBytes? l = leftFiles.FirstOrDefault(f => f.Kind == kind);
            WorkingFileBytes? r = rightFiles.FirstOrDefault(f => f.Kind == kind);
            if (l is null && r is null) continue;

            // Working files are stored too, because the semantic diff reads projections from the
            // store by hash.
            string? leftHash = l is null ? null : StoreHash(l);
            string? rightHash = r is null ? null : StoreHash(r);
            entries.AddRange(CellDiff.Semantic(kind, leftHash, rightHash, _store));

            unified.Append(CellDiff.Unified(Label(left) + " " + (l?.Filename ?? kind.ToString()),
                Label(right) + " " + (r?.Filename ?? kind.ToString()),
                l is null ? "" : TextEncoding.Decode(l.Bytes),
                r is null ? "" : TextEncoding.Decode(r.Bytes)));
            unified.Append('\n');
        }

        return new CellDiffResult(Label(left), Label(right), entries, unified.ToString());
    }

    public void SetLastHost(int cellId, string host) => _store.SetLastHost(cellId, host);

    public void SetController(int cellId, string controller) => _store.SetController(cellId, controller);

    private IReadOnlyList<WorkingFileBytes> PreserveUnchangedNam(int cellId, IReadOnlyList<WorkingFileBytes> emitted)
    {
        string? existingNamPath = WorkingPath(cellId, CellFileKind.Nam);
        // With no existing NAM there is nothing to preserve, so emitted bytes are written as is.
        if (existingNamPath is null) return emitted;

        string existingNamFilename = Path.GetFileName(existingNamPath);
        byte[] existingNamBytes = File.ReadAllBytes(existingNamPath);
        var preserved = new List<WorkingFileBytes>();
        foreach (WorkingFileBytes file in emitted)
        {
            if (file.Kind != CellFileKind.Nam)
            {
                preserved.Add(file);
                continue;
            }

            // Keep the existing NAM bytes when the decoded label set is unchanged so re-exports
            // do not flip bytes the panel wrote.
            bool semanticallyUnchanged = CellDiff.SameNamSet(FileProjections.NamLabels(existingNamBytes),
                FileProjections.NamLabels(file.Bytes));
            // The existing filename is always kept. The original bytes are kept only when the
            // decoded label set is the same.
            preserved.Add(semanticallyUnchanged
                ? file with { Filename = existingNamFilename, Bytes = existingNamBytes }
                : file with { Filename = existingNamFilename });
        }

        return preserved;
    }

    public void CopyWorkingTo(int cellId, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        foreach (WorkingFileBytes file in ReadWorkingFiles(cellId))
            AtomicFile.WriteAllBytes(Path.Combine(destinationDirectory, file.Filename), file.Bytes);
    }

    public void Dispose() => _store.Dispose();

    private void WriteWorking(int cellId, IReadOnlyList<WorkingFileBytes> files, bool replaceMissing)
    {
        CellRecord cell = RequireCell(cellId);
        Directory.CreateDirectory(cell.WorkingDir);
        foreach (WorkingFileBytes file in files)
        {
            string dest = Path.Combine(cell.WorkingDir, file.Filename);
            if (replaceMissing)
            {
                // With replaceMissing, other files of the same kind under a different name are
                // deleted so the folder holds one file per kind. The name comparison ignores case,
                // so a case-only rename is not deleted.
                foreach (string old in Directory.EnumerateFiles(cell.WorkingDir)
                             .Where(path => CellFileKinds.FromFileName(path) == file.Kind
                                            && !Path.GetFileName(path).Equals(file.Filename, StringComparison.OrdinalIgnoreCase)))
                {
                    File.Delete(old);
                }
            }

            AtomicFile.WriteAllBytes(dest, file.Bytes);
        }
    }

    private void EnsureProjections(string sha256, CellFileKind kind, byte[] bytes)
    {
        // Projections are parsed only when the store has none for this hash and kind.
        if (kind == CellFileKind.Cio && !_store.HasProjections(sha256, kind))
            _store.ReplaceCioRungs(sha256, FileProjections.CioRungs(bytes));
        else if (kind == CellFileKind.Nam && !_store.HasProjections(sha256, kind))
            _store.ReplaceNamLabels(sha256, FileProjections.NamLabels(bytes));
        else if (kind == CellFileKind.Ioname && !_store.HasProjections(sha256, kind))
            _store.ReplaceIonameSlots(sha256, FileProjections.IonameSlots(bytes));
    }

    private string StoreHash(WorkingFileBytes file)
    {
        string sha = ContentHash.Sha256Hex(file.Bytes);
        _store.InsertBlob(sha, file.Bytes);
        EnsureProjections(sha, file.Kind, file.Bytes);
        return sha;
    }

    private IReadOnlyList<WorkingFileBytes> ResolveFiles(int cellId, CellRef reference)
    {
        CellRecord cell = RequireCell(cellId);
        int? snapshotId = reference.Kind switch
        {
            CellRefKind.Working => null,
            CellRefKind.LastPull => cell.LastPullId,
            CellRefKind.LastSave => cell.LastSaveId,
            CellRefKind.LastExport => cell.LastExportId,
            CellRefKind.Snapshot => reference.SnapshotId,
            _ => null
        };

        if (reference.Kind == CellRefKind.Working)
            return ReadWorkingFiles(cellId);
        // A pointer that was never set diffs as an empty side rather than failing.
        if (snapshotId is null)
            return Array.Empty<WorkingFileBytes>();

        // An explicit snapshot id from another cell is rejected.
        RequireSnapshot(cellId, snapshotId.Value);
        return _store.ListSnapshotFiles(snapshotId.Value)
            .Select(file => new WorkingFileBytes(file.Kind, file.Filename, ReadBlob(file.Sha256)))
            .ToList();
    }

    private static string Label(CellRef reference) =>
        reference.Kind switch
        {
            CellRefKind.LastPull => "Last pull",
            CellRefKind.LastSave => "Last save",
            CellRefKind.LastExport => "Last export",
            CellRefKind.Snapshot => "Snapshot " + reference.SnapshotId,
            _ => "Working"
        };

    private SnapshotRecord? FindSnapshotByFingerprint(int cellId, string fingerprint)
    {
        foreach (SnapshotRecord snap in _store.ListSnapshots(cellId))
        {
            string snapFingerprint = ContentFingerprint(_store.ListSnapshotFiles(snap.Id));
            if (snapFingerprint == fingerprint)
                return snap;
        }

        return null;
    }

    private static string ContentFingerprint(IEnumerable<SnapshotFileRecord> files) =>
        ContentFingerprint(files.Select(file => (file.Kind, file.Sha256)));

    private static string ContentFingerprint(IEnumerable<(CellFileKind Kind, string Sha256)> files) =>
        string.Join("|", files.OrderBy(file => file.Kind)
            .Select(file => CellFileKinds.Token(file.Kind) + ":" + file.Sha256));

    private static void AddBadge(List<string> badges, string? label)
    {
        string text = (label ?? "").Trim();
        if (text.Length == 0) return;
        // Badges are de-duplicated ignoring case, and the first spelling wins.
        if (badges.Any(item => item.Equals(text, StringComparison.OrdinalIgnoreCase))) return;
        badges.Add(text);
    }

    private static IEnumerable<string> SplitLabels(string? labels) =>
        (labels ?? "").Split('·', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string HistoryCardLabel(string trigger) => trigger switch
    {
        "pull" => "Pull",
        "save" => "Save",
        "export" => "Export",
        "pre_restore" => "restored onto this",
        "manual" => "Snapshot",
        _ => trigger
    };

    private static string DisplayRestoreKind(CellFileKind kind) =>
        kind switch
        {
            CellFileKind.Nam => "relay labels",
            CellFileKind.Ioname => "I/O names",
            _ => "entire CIO"
        };

    private static void ApplyRestoredUserRung(CioProgram working, CioProgram snapshot, int rungNo)
    {
        Rung restored = CloneUserRung(snapshot.UserRungs[rungNo]);
        string snapMn = FileProjections.RungMnemonic(snapshot.UserRungs[rungNo]);

        // FindIndex returns -1 when nothing matches, and the check below treats that as no match.
        // A working rung with the same mnemonic is replaced wherever it now sits.
        int matchIndex = working.UserRungs.FindIndex(rung => FileProjections.RungMnemonic(rung) == snapMn);
        if (matchIndex >= 0)
        {
            working.UserRungs[matchIndex] = restored;
            return;
        }

        // If the working rung at this position matches the snapshot's next rung, the rung was
        // deleted in working, so it is inserted here rather than overwriting its neighbour.
        if (rungNo < working.UserRungs.Count && rungNo + 1 < snapshot.UserRungs.Count &&
            FileProjections.RungMnemonic(working.UserRungs[rungNo]) == FileProjections.RungMnemonic(snapshot.UserRungs[rungNo + 1]))
        {
            working.UserRungs.Insert(Math.Min(rungNo, working.UserRungs.Count), restored);
            return;
        }

        // Past the end of working, the restored rung is appended.
        if (rungNo >= working.UserRungs.Count)
        {
            working.UserRungs.Insert(Math.Min(rungNo, working.UserRungs.Count), restored);
            return;
        }

        // Otherwise the rung at the same position is overwritten.
        working.UserRungs[rungNo] = restored;
    }

    private static Rung CloneUserRung(Rung rung)
    {
        Rung clone = rung.Clone();
        // The clone is forced into the user part, whatever part the source rung was in.
        clone.Part = LadderPart.User;
        return clone;
    }

    private CellRecord RequireCell(int cellId) =>
        _store.GetCell(cellId) ?? throw new InvalidOperationException("Unknown cell " + cellId);

    private SnapshotRecord RequireSnapshot(int cellId, int snapshotId)
    {
        SnapshotRecord snapshot = _store.GetSnapshot(snapshotId)
                                   ?? throw new InvalidOperationException("Unknown snapshot " + snapshotId);
        if (snapshot.CellId != cellId)
            throw new InvalidOperationException("Snapshot " + snapshotId + " is not in this cell.");
        return snapshot;
    }

    private string ReserveKey(string displayName)
    {
        string key = CellIdentity.NormalizeKey(displayName);
        if (_store.FindByCellKey(key) is null) return key;
        // The suffix is 6 hex characters from a new GUID, for example "line-a" becomes
        // "line-a-3f9c1b".
        return key + "-" + Guid.NewGuid().ToString("N")[..6];
    }

    private static bool HashesMatch(IReadOnlyList<WorkingFileBytes> working, IReadOnlyList<SnapshotFileRecord> snapshot)
    {
        // A different file count means a file was added or removed since the save. Filenames are
        // matched ignoring case.
        if (working.Count != snapshot.Count) return false;
        foreach (WorkingFileBytes file in working)
        {
            SnapshotFileRecord? match = snapshot.FirstOrDefault(s => s.Kind == file.Kind
                                                                     && s.Filename.Equals(file.Filename, StringComparison.OrdinalIgnoreCase));
            if (match is null || match.Sha256 != ContentHash.Sha256Hex(file.Bytes))
                return false;
        }

        return true;
    }

    private static string? HostFromSource(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        if (source.StartsWith("hses://", StringComparison.OrdinalIgnoreCase))
            return source["hses://".Length..];

        return null;
    }

    private static int? Retarget(int? current, int deletedId, IReadOnlyList<SnapshotRecord> remaining, params string[] triggers)
    {
        if (current is { } id && id != deletedId && remaining.Any(s => s.Id == id))
            return current;

        return remaining.FirstOrDefault(s => triggers.Contains(s.Trigger))?.Id;
    }

    private static string? ViaOf(SnapshotRecord snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot.Source)) return null;
        if (snapshot.Source.StartsWith("hses://", StringComparison.OrdinalIgnoreCase)) return "hses";
        if (snapshot.Source.StartsWith("usb://", StringComparison.OrdinalIgnoreCase)) return "usb";
        return null;
    }

    private static string CellsFolderPending() => Path.Combine(CellPaths.CellsFolderName, "pending");
}
