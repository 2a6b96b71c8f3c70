/*
 * Stores ladder cells, content-addressed file blobs, snapshots of those files, and per-blob parsed
 * projections in one SQLite database that stays open for the store's lifetime. The constructor
 * opens the file, turns on foreign keys and WAL, then creates the schema and adds late columns in
 * place, and later calls rely on those tables. Snapshots reach blobs by SHA-256 through
 * snapshot_file rows. Blobs and the cio_rung, nam_label and ioname_slot projections are keyed by
 * that hash and shared across snapshots, so deleting a cell ends by removing hash-keyed rows that
 * no snapshot_file row still references. Each method creates, runs and disposes its own command on
 * the one shared connection.
 */
using Microsoft.Data.Sqlite;

namespace LadderEditor.Core.Versioning;

/// <summary>
/// Owns a single open SqliteConnection from construction on; callers must dispose the store to
/// close it and release the database file.
/// </summary>
public sealed class CellStore : IDisposable
{
    /// <summary>
    /// The one connection every command here runs on; it is disposed only by Dispose or by a
    /// constructor that fails after opening it.
    /// </summary>
    private readonly SqliteConnection _connection;

    public CellStore(string databasePath)
    {
        // Rejects null, empty and whitespace paths before any file system work happens.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // GetDirectoryName gives null or empty for a bare file name such as "cells.db", and then
        // no directory is created and the file is resolved against the working directory.
        var parent = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(parent))
            Directory.CreateDirectory(parent);

        // Pooling is off so that disposing the connection closes the file instead of parking it in
        // a pool; ReadWriteCreate lets SQLite create the database file when it is missing.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        _connection = new SqliteConnection(builder.ToString());
        _connection.Open();
        try
        {
            using (var pragmas = _connection.CreateCommand())
            {
                // foreign_keys is a per-connection SQLite setting, so it must be set here on this
                // connection for the REFERENCES clauses on snapshot and snapshot_file to be
                // enforced; journal_mode WAL is recorded in the database file itself.
                pragmas.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;";
                pragmas.ExecuteNonQuery();
            }
            // Creates tables and indexes only where they are missing and then adds missing
            // columns, so opening an existing database keeps its rows.
            Initialize();
        }
        catch
        {
            // The file handle is released when the pragmas or schema fail.
            _connection.Dispose();
            // A bare throw rethrows the original exception with its stack after the connection has
            // been disposed.
            throw;
        }
    }

    /// <summary>
    /// Exposes the underlying connection, which stays owned by this store and is closed by its
    /// Dispose.
    /// </summary>
    public SqliteConnection Connection => _connection;

    // ------------------------------------------------------------------
    // Cell
    // ------------------------------------------------------------------

    public CellRecord InsertCell(
        string cellKey,
        string name,
        string controller,
        string workingDir,
        string? serial = null,
        string? lastHost = null)
    {
        using var command = _connection.CreateCommand();
        // The insert and last_insert_rowid() share one command, so ExecuteScalar returns the new
        // row id; the unique cell_key_nocase index makes a key equal to an existing one apart from
        // ASCII case fail with a SqliteException.
        command.CommandText = """
INSERT INTO cell (cell_key, name, controller, serial, last_host, working_dir)
VALUES ($key, $name, $controller, $serial, $host, $dir);
SELECT last_insert_rowid();
""";
        // The key is stored in the form NormalizeKey returns, the same call FindByCellKey applies
        // before searching.
        command.Parameters.AddWithValue("$key", CellIdentity.NormalizeKey(cellKey));
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$controller", controller);
        // A null optional value goes in as DBNull so the column holds SQL NULL rather than failing
        // parameter binding.
        command.Parameters.AddWithValue("$serial", serial ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$host", lastHost ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$dir", workingDir);
        // last_insert_rowid() comes back as a 64-bit integer; Convert.ToInt32 narrows it to match
        // the int ids used across this class.
        var id = Convert.ToInt32(command.ExecuteScalar());
        // Re-reads the row so the returned record shows the stored values, including the
        // still-NULL pointer and last_opened_at columns.
        return GetCell(id) ?? throw new InvalidOperationException("Cell insert failed.");
    }

    public CellRecord? GetCell(int id)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT * FROM cell WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        // Returns null when no row has that id.
        return reader.Read() ? ReadCell(reader) : null;
    }

    public CellRecord? FindByWorkingPath(string path)
    {
        // Returns the first cell, in ListCells order, whose working directory equals the path or
        // contains it, compared without regard to case; a blank path yields null.
        if (string.IsNullOrWhiteSpace(path)) return null;
        string full;
        // GetFullPath throws on malformed paths, and such input is treated as matching no cell.
        try { full = Path.GetFullPath(path); }
        catch (Exception) { return null; }

        // ListCells puts the most recently opened cells first, so when two stored directories both
        // contain the path, the most recently opened of them is returned.
        foreach (var cell in ListCells())
        {
            try
            {
                var cellDir = Path.GetFullPath(cell.WorkingDir);
                // The added separator stops a sibling from matching by prefix: with a cell at
                // C:\Cells\A, the path C:\Cells\A2\x fails StartsWith("C:\Cells\A\") while
                // C:\Cells\A\x passes.
                if (full.Equals(cellDir, StringComparison.OrdinalIgnoreCase) ||
                    full.StartsWith(cellDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return cell;
            }
            catch (Exception) { /* unusable stored path, skip */ }
        }
        // Null when no stored directory equals or contains the path, including when the store has
        // no cells.
        return null;
    }

    /// <summary>
    /// Exact cell-key lookup. Keys are compared case-insensitively.
    /// </summary>
    public CellRecord? FindByCellKey(string cellKey)
    {
        // Normalizing first lets callers pass the same raw form they gave InsertCell; a key that
        // normalizes to an empty string returns null without running the query.
        var key = CellIdentity.NormalizeKey(cellKey);
        if (key.Length == 0) return null;
        using var command = _connection.CreateCommand();
        // COLLATE NOCASE matches the unique index's collation and folds only ASCII letters, so
        // "cell-7" finds "CELL-7" but non-ASCII case variants do not match.
        command.CommandText = "SELECT * FROM cell WHERE cell_key = $key COLLATE NOCASE LIMIT 1;";
        command.Parameters.AddWithValue("$key", key);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadCell(reader) : null;
    }

    public IReadOnlyList<CellRecord> ListCells()
    {
        using var command = _connection.CreateCommand();
        // Cells with a NULL or blank last_opened_at sort after every opened cell; opened cells
        // come newest first by parsed time, and ties fall back to name without case and then to
        // id, so the order is fully determined.
        command.CommandText = """
SELECT * FROM cell
ORDER BY CASE WHEN last_opened_at IS NULL OR TRIM(last_opened_at) = '' THEN 1 ELSE 0 END,
         datetime(last_opened_at) DESC,
         name COLLATE NOCASE, id;
""";
        using var reader = command.ExecuteReader();
        var items = new List<CellRecord>();
        while (reader.Read()) items.Add(ReadCell(reader));
        // Holds every row at once; the reader is closed before the list is handed back.
        return items;
    }

    public void UpdateCellPointers(
        int cellId,
        int? lastPullId = null,
        string? lastPullVia = null,
        int? lastSaveId = null,
        int? lastExportId = null,
        string? lastHost = null,
        string? name = null,
        string? serial = null)
    {
        using var command = _connection.CreateCommand();
        // Each null argument keeps the column's current value through COALESCE, so this method can
        // set but never clear a column. Passing only lastSaveId 7 changes last_save_id and leaves
        // the other six columns as they were. An unknown cellId updates no row and raises no
        // error.
        command.CommandText = """
UPDATE cell SET
  last_pull_id = COALESCE($pull, last_pull_id),
  last_pull_via = COALESCE($via, last_pull_via),
  last_save_id = COALESCE($save, last_save_id),
  last_export_id = COALESCE($export, last_export_id),
  last_host = COALESCE($host, last_host),
  name = COALESCE($name, name),
  serial = COALESCE($serial, serial)
WHERE id = $id;
""";
        command.Parameters.AddWithValue("$id", cellId);
        // Nullable ints fall back to DBNull, which COALESCE then replaces with the existing column
        // value.
        command.Parameters.AddWithValue("$pull", lastPullId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$via", lastPullVia ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$save", lastSaveId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$export", lastExportId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$host", lastHost ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$name", name ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$serial", serial ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>Overwrites all pointer columns, nulls included.</summary>
    public void ReplacePointers(int cellId, int? lastPullId, string? lastPullVia, int? lastSaveId, int? lastExportId)
    {
        using var command = _connection.CreateCommand();
        // Unlike UpdateCellPointers, a null argument writes SQL NULL, so passing four nulls clears
        // every snapshot pointer of the cell; last_host, name and serial are left alone.
        command.CommandText = """
UPDATE cell SET
  last_pull_id = $pull,
  last_pull_via = $via,
  last_save_id = $save,
  last_export_id = $export
WHERE id = $id;
""";
        command.Parameters.AddWithValue("$id", cellId);
        command.Parameters.AddWithValue("$pull", lastPullId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$via", lastPullVia ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$save", lastSaveId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$export", lastExportId ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    public void ClearParentReferences(int snapshotId)
    {
        using var command = _connection.CreateCommand();
        // Touches every snapshot in any cell whose parent_id names this id, so no remaining row
        // points at the snapshot about to be deleted; those children become roots.
        command.CommandText = "UPDATE snapshot SET parent_id = NULL WHERE parent_id = $id;";
        command.Parameters.AddWithValue("$id", snapshotId);
        command.ExecuteNonQuery();
    }

    public void DeleteSnapshotRow(int snapshotId)
    {
        using (var files = _connection.CreateCommand())
        {
            // snapshot_file has no foreign key to snapshot in this schema, so its rows must be
            // deleted explicitly. The blobs they named stay in place until the sweep in
            // DeleteCell.
            files.CommandText = "DELETE FROM snapshot_file WHERE snapshot_id = $id;";
            files.Parameters.AddWithValue("$id", snapshotId);
            files.ExecuteNonQuery();
        }
        using var rows = _connection.CreateCommand();
        // Removes the snapshot row only; clearing children's parent_id is left to
        // ClearParentReferences, which DeleteCell calls first.
        rows.CommandText = "DELETE FROM snapshot WHERE id = $id;";
        rows.Parameters.AddWithValue("$id", snapshotId);
        rows.ExecuteNonQuery();
    }

    public void DeleteCell(int cellId)
    {
        // Clears the cell's pointer columns before its snapshots are removed, so no pointer names
        // a deleted snapshot even if a later step throws.
        ReplacePointers(cellId, null, null, null, null);
        // ListSnapshots has already read every row into a list and closed its reader, so the
        // deletes inside the loop do not run against an open result set.
        foreach (var snapshot in ListSnapshots(cellId))
        {
            // snapshot.cell_id references cell(id) and foreign keys are on, so every snapshot of
            // the cell has to be deleted before the cell row, or the cell delete fails.
            ClearParentReferences(snapshot.Id);
            DeleteSnapshotRow(snapshot.Id);
        }

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = "DELETE FROM cell WHERE id = $id;";
            command.Parameters.AddWithValue("$id", cellId);
            command.ExecuteNonQuery();
        }

        // Garbage collect shared rows no longer referenced.
        using var cleanup = _connection.CreateCommand();
        // Removes hash-keyed rows whose sha256 appears in no snapshot_file row across the whole
        // database, not only hashes this cell used. That also covers blobs and projections stored
        // but not yet linked by a snapshot_file row. Because referenced hashes are excluded, the
        // blob delete cannot trip the snapshot_file foreign key.
        cleanup.CommandText = """
DELETE FROM cio_rung WHERE sha256 NOT IN (SELECT sha256 FROM snapshot_file);
DELETE FROM nam_label WHERE sha256 NOT IN (SELECT sha256 FROM snapshot_file);
DELETE FROM ioname_slot WHERE sha256 NOT IN (SELECT sha256 FROM snapshot_file);
DELETE FROM blob WHERE sha256 NOT IN (SELECT sha256 FROM snapshot_file);
""";
        cleanup.ExecuteNonQuery();
    }

    public void SetLastHost(int cellId, string host)
    {
        using var command = _connection.CreateCommand();
        // Writes the host as given, unlike the COALESCE path in UpdateCellPointers.
        command.CommandText = "UPDATE cell SET last_host = $host WHERE id = $id;";
        command.Parameters.AddWithValue("$id", cellId);
        command.Parameters.AddWithValue("$host", host);
        command.ExecuteNonQuery();
    }

    public void SetWorkingDir(int cellId, string workingDir)
    {
        // working_dir is NOT NULL and is resolved by FindByWorkingPath, so blank values are
        // rejected here before reaching SQL.
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDir);
        using var command = _connection.CreateCommand();
        command.CommandText = "UPDATE cell SET working_dir = $dir WHERE id = $id;";
        command.Parameters.AddWithValue("$id", cellId);
        command.Parameters.AddWithValue("$dir", workingDir);
        command.ExecuteNonQuery();
    }

    public void SetController(int cellId, string controller)
    {
        using var command = _connection.CreateCommand();
        // Writes the controller text as given, with no check against existing values.
        command.CommandText = "UPDATE cell SET controller = $controller WHERE id = $id;";
        command.Parameters.AddWithValue("$id", cellId);
        command.Parameters.AddWithValue("$controller", controller);
        command.ExecuteNonQuery();
    }

    public void TouchOpened(int cellId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "UPDATE cell SET last_opened_at = $at WHERE id = $id;";
        command.Parameters.AddWithValue("$id", cellId);
        // Stores the current UTC time in round-trip "o" format; ListCells sorts on this text
        // through datetime() and ReadTime parses it back.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("o"));
        command.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------
    // Blob + snapshot
    // ------------------------------------------------------------------

    public bool TryGetBlob(string sha256, out byte[] bytes)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT bytes FROM blob WHERE sha256 = $sha;";
        command.Parameters.AddWithValue("$sha", sha256);
        // ExecuteScalar returns null when no row matches, and the type test then fails. On a miss,
        // bytes is an empty array rather than null.
        var result = command.ExecuteScalar();
        if (result is byte[] blob)
        {
            bytes = blob;
            return true;
        }
        bytes = Array.Empty<byte>();
        return false;
    }

    public void InsertBlob(string sha256, byte[] bytes)
    {
        using var command = _connection.CreateCommand();
        // INSERT OR IGNORE makes a repeated hash a no-op that keeps the first bytes and stored_at.
        // The hash is stored as given and is not computed from the bytes here.
        command.CommandText = """
INSERT OR IGNORE INTO blob (sha256, bytes, size, stored_at)
VALUES ($sha, $bytes, $size, $at);
""";
        command.Parameters.AddWithValue("$sha", sha256);
        command.Parameters.AddWithValue("$bytes", bytes);
        // size records the byte length at insert time.
        command.Parameters.AddWithValue("$size", bytes.Length);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("o"));
        command.ExecuteNonQuery();
    }

    public SnapshotRecord InsertSnapshot(int cellId, string trigger, string? note, string? source, int? parentId)
    {
        using var command = _connection.CreateCommand();
        // created_at is set here to the current UTC time. cell_id must name an existing cell under
        // the foreign key, while parentId is stored without any existence check.
        command.CommandText = """
INSERT INTO snapshot (cell_id, created_at, trigger, parent_id, note, source)
VALUES ($cell, $at, $trigger, $parent, $note, $source);
SELECT last_insert_rowid();
""";
        command.Parameters.AddWithValue("$cell", cellId);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("o"));
        command.Parameters.AddWithValue("$trigger", trigger);
        command.Parameters.AddWithValue("$parent", parentId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$source", source ?? (object)DBNull.Value);
        var id = Convert.ToInt32(command.ExecuteScalar());
        // Returns the stored row, so trigger, note and source come back as written and labels as
        // NULL.
        return GetSnapshot(id) ?? throw new InvalidOperationException("Snapshot insert failed.");
    }

    public SnapshotRecord? GetSnapshot(int id)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT * FROM snapshot WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadSnapshot(reader) : null;
    }

    public IReadOnlyList<SnapshotRecord> ListSnapshots(int cellId)
    {
        using var command = _connection.CreateCommand();
        // created_at is compared as text; InsertSnapshot writes fixed-width UTC round-trip
        // strings, so text order equals time order, and id DESC breaks ties between snapshots with
        // identical timestamps.
        command.CommandText = """
SELECT * FROM snapshot
WHERE cell_id = $cell
ORDER BY created_at DESC, id DESC;
""";
        command.Parameters.AddWithValue("$cell", cellId);
        using var reader = command.ExecuteReader();
        var items = new List<SnapshotRecord>();
        while (reader.Read()) items.Add(ReadSnapshot(reader));
        return items;
    }

    public void InsertSnapshotFile(SnapshotFileRecord file)
    {
        using var command = _connection.CreateCommand();
        // The key (snapshot_id, kind, filename) rejects a second row for the same file in one
        // snapshot. With foreign keys on, sha256 must already exist in blob, so InsertBlob has to
        // run before this.
        command.CommandText = """
INSERT INTO snapshot_file (snapshot_id, kind, filename, sha256, rung_count, named_count)
VALUES ($snap, $kind, $name, $sha, $rungs, $named);
""";
        command.Parameters.AddWithValue("$snap", file.SnapshotId);
        // Kind is stored as its token text, and ReadSnapshotFile turns it back with
        // CellFileKinds.Parse.
        command.Parameters.AddWithValue("$kind", CellFileKinds.Token(file.Kind));
        command.Parameters.AddWithValue("$name", file.Filename);
        command.Parameters.AddWithValue("$sha", file.Sha256);
        command.Parameters.AddWithValue("$rungs", file.RungCount ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$named", file.NamedCount ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    public IReadOnlyList<SnapshotFileRecord> ListSnapshotFiles(int snapshotId)
    {
        using var command = _connection.CreateCommand();
        // kind sorts by the stored token text, not by enum value.
        command.CommandText = "SELECT * FROM snapshot_file WHERE snapshot_id = $id ORDER BY kind, filename;";
        command.Parameters.AddWithValue("$id", snapshotId);
        using var reader = command.ExecuteReader();
        var items = new List<SnapshotFileRecord>();
        while (reader.Read()) items.Add(ReadSnapshotFile(reader));
        return items;
    }

    // ------------------------------------------------------------------
    // Projections
    // ------------------------------------------------------------------

    public bool HasProjections(string sha256, CellFileKind kind)
    {
        using var command = _connection.CreateCommand();
        // Any kind other than Cio and Nam is checked against ioname_slot. The result is true when
        // at least one row exists, so a hash whose projection was replaced with an empty set reads
        // as having none.
        command.CommandText = kind switch
        {
            CellFileKind.Cio => "SELECT 1 FROM cio_rung WHERE sha256 = $sha LIMIT 1;",
            CellFileKind.Nam => "SELECT 1 FROM nam_label WHERE sha256 = $sha LIMIT 1;",
            _ => "SELECT 1 FROM ioname_slot WHERE sha256 = $sha LIMIT 1;"
        };
        command.Parameters.AddWithValue("$sha", sha256);
        return command.ExecuteScalar() is not null;
    }

    public void ReplaceCioRungs(string sha256, IEnumerable<CioRungProjection> rungs)
    {
        using (var clear = _connection.CreateCommand())
        {
            // Deleting every existing row for the hash first makes the call a replacement rather
            // than a merge.
            clear.CommandText = "DELETE FROM cio_rung WHERE sha256 = $sha;";
            clear.Parameters.AddWithValue("$sha", sha256);
            clear.ExecuteNonQuery();
        }
        // One command per row; input with a repeated (part, rung_no) breaks the primary key and
        // throws a SqliteException.
        foreach (var rung in rungs)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
INSERT INTO cio_rung (sha256, part, rung_no, mnemonic)
VALUES ($sha, $part, $no, $mn);
""";
            command.Parameters.AddWithValue("$sha", sha256);
            command.Parameters.AddWithValue("$part", rung.Part);
            command.Parameters.AddWithValue("$no", rung.RungNo);
            command.Parameters.AddWithValue("$mn", rung.Mnemonic);
            command.ExecuteNonQuery();
        }
    }

    public IReadOnlyList<CioRungProjection> CioRungs(string sha256)
    {
        using var command = _connection.CreateCommand();
        // Rows come back sorted by part text and then by numeric rung number.
        command.CommandText = "SELECT part, rung_no, mnemonic FROM cio_rung WHERE sha256 = $sha ORDER BY part, rung_no;";
        command.Parameters.AddWithValue("$sha", sha256);
        using var reader = command.ExecuteReader();
        var items = new List<CioRungProjection>();
        while (reader.Read())
            items.Add(new CioRungProjection(reader.GetString(0), reader.GetInt32(1), reader.GetString(2)));
        return items;
    }

    public void ReplaceNamLabels(string sha256, IEnumerable<NamLabelProjection> labels)
    {
        using (var clear = _connection.CreateCommand())
        {
            // Same replace pattern as ReplaceCioRungs; a repeated addr in the input violates the
            // primary key and throws.
            clear.CommandText = "DELETE FROM nam_label WHERE sha256 = $sha;";
            clear.Parameters.AddWithValue("$sha", sha256);
            clear.ExecuteNonQuery();
        }
        foreach (var label in labels)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
INSERT INTO nam_label (sha256, addr, short, long)
VALUES ($sha, $addr, $short, $long);
""";
            command.Parameters.AddWithValue("$sha", sha256);
            command.Parameters.AddWithValue("$addr", label.Addr);
            // Null short and long texts are stored as SQL NULL.
            command.Parameters.AddWithValue("$short", label.Short ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$long", label.Long ?? (object)DBNull.Value);
            command.ExecuteNonQuery();
        }
    }

    public IReadOnlyList<NamLabelProjection> NamLabels(string sha256)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT addr, short, long FROM nam_label WHERE sha256 = $sha ORDER BY addr;";
        command.Parameters.AddWithValue("$sha", sha256);
        using var reader = command.ExecuteReader();
        var items = new List<NamLabelProjection>();
        // NULL short or long text is read back as an empty string, so null and "" become the same
        // value after a round trip.
        while (reader.Read())
            items.Add(new NamLabelProjection(
                reader.GetString(0),
                reader.IsDBNull(1) ? "" : reader.GetString(1),
                reader.IsDBNull(2) ? "" : reader.GetString(2)));
        return items;
    }

    public void ReplaceIonameSlots(string sha256, IEnumerable<IonameSlotProjection> slots)
    {
        using (var clear = _connection.CreateCommand())
        {
            // Same replace pattern; a repeated (section, slot) pair in the input violates the
            // primary key and throws.
            clear.CommandText = "DELETE FROM ioname_slot WHERE sha256 = $sha;";
            clear.Parameters.AddWithValue("$sha", sha256);
            clear.ExecuteNonQuery();
        }
        foreach (var slot in slots)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
INSERT INTO ioname_slot (sha256, section, slot, addr, name)
VALUES ($sha, $section, $slot, $addr, $name);
""";
            command.Parameters.AddWithValue("$sha", sha256);
            command.Parameters.AddWithValue("$section", slot.Section);
            command.Parameters.AddWithValue("$slot", slot.Slot);
            command.Parameters.AddWithValue("$addr", slot.Addr);
            // name is NOT NULL but may be empty; the partial index ioname_slot_named covers only
            // rows whose name is not empty.
            command.Parameters.AddWithValue("$name", slot.Name);
            command.ExecuteNonQuery();
        }
    }

    public IReadOnlyList<IonameSlotProjection> IonameSlots(string sha256)
    {
        using var command = _connection.CreateCommand();
        // Sorted by section text and then by numeric slot.
        command.CommandText = "SELECT section, slot, addr, name FROM ioname_slot WHERE sha256 = $sha ORDER BY section, slot;";
        command.Parameters.AddWithValue("$sha", sha256);
        using var reader = command.ExecuteReader();
        var items = new List<IonameSlotProjection>();
        while (reader.Read())
            items.Add(new IonameSlotProjection(reader.GetString(0), reader.GetInt32(1), reader.GetString(2), reader.GetString(3)));
        return items;
    }

    // ------------------------------------------------------------------
    // Schema
    // ------------------------------------------------------------------

    public void Dispose() => _connection.Dispose();

    private void Initialize()
    {
        using var command = _connection.CreateCommand();
        // Each statement uses IF NOT EXISTS, so on an existing file it leaves older tables
        // untouched and only fills gaps; the column checks that follow bring older tables up to
        // the current shape.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS cell (
  id             INTEGER PRIMARY KEY,
  cell_key       TEXT,
  name           TEXT NOT NULL,
  controller     TEXT NOT NULL,
  serial         TEXT,
  last_host      TEXT,
  working_dir    TEXT NOT NULL,
  last_pull_id   INTEGER,
  last_pull_via  TEXT,
  last_save_id   INTEGER,
  last_export_id INTEGER,
  last_opened_at TEXT
);
CREATE TABLE IF NOT EXISTS blob (
  sha256     TEXT PRIMARY KEY,
  bytes      BLOB NOT NULL,
  size       INTEGER NOT NULL,
  stored_at  TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS snapshot (
  id          INTEGER PRIMARY KEY,
  cell_id     INTEGER NOT NULL REFERENCES cell(id),
  created_at  TEXT NOT NULL,
  trigger     TEXT NOT NULL,
  parent_id   INTEGER,
  note        TEXT,
  source      TEXT
);
CREATE TABLE IF NOT EXISTS snapshot_file (
  snapshot_id INTEGER NOT NULL,
  kind        TEXT NOT NULL,
  filename    TEXT NOT NULL,
  sha256      TEXT NOT NULL REFERENCES blob(sha256),
  rung_count  INTEGER,
  named_count INTEGER,
  PRIMARY KEY (snapshot_id, kind, filename)
);
CREATE TABLE IF NOT EXISTS cio_rung (
  sha256   TEXT NOT NULL,
  part     TEXT NOT NULL,
  rung_no  INTEGER NOT NULL,
  mnemonic TEXT NOT NULL,
  PRIMARY KEY (sha256, part, rung_no)
);
CREATE TABLE IF NOT EXISTS nam_label (
  sha256 TEXT NOT NULL,
  addr   TEXT NOT NULL,
  short  TEXT,
  long   TEXT,
  PRIMARY KEY (sha256, addr)
);
CREATE TABLE IF NOT EXISTS ioname_slot (
  sha256  TEXT NOT NULL,
  section TEXT NOT NULL,
  slot    INTEGER NOT NULL,
  addr    TEXT NOT NULL,
  name    TEXT NOT NULL,
  PRIMARY KEY (sha256, section, slot)
);
CREATE INDEX IF NOT EXISTS snapshot_cell_created
  ON snapshot (cell_id, created_at DESC);
CREATE INDEX IF NOT EXISTS snapshot_file_sha
  ON snapshot_file (sha256);
CREATE INDEX IF NOT EXISTS ioname_slot_named
  ON ioname_slot (sha256) WHERE name <> '';
""";
        command.ExecuteNonQuery();
        // Must run after the CREATE statements, because it inspects the cell table and builds an
        // index on it.
        EnsureCellKeyColumn();
        EnsureLastOpenedColumn();
        // labels is absent from the snapshot CREATE TABLE above, so on a new database this call is
        // what adds that column.
        EnsureSnapshotLabelsColumn();
    }

    /// <summary>
    /// Cells created before the cell-key feature have no key. Backfill a
    /// unique legacy key (CELL-&lt;id&gt;) for those rows, then enforce
    /// uniqueness (case-insensitive) going forward.
    /// </summary>
    private void EnsureCellKeyColumn()
    {
        using (var pragma = _connection.CreateCommand())
        {
            // table_info returns one row per column, with the column name at ordinal 1.
            pragma.CommandText = "PRAGMA table_info(cell);";
            var hasColumn = false;
            using (var reader = pragma.ExecuteReader())
            {
                while (reader.Read())
                    if (string.Equals(reader.GetString(1), "cell_key", StringComparison.OrdinalIgnoreCase))
                        hasColumn = true;
            }
            if (!hasColumn)
            {
                using var add = _connection.CreateCommand();
                add.CommandText = "ALTER TABLE cell ADD COLUMN cell_key TEXT;";
                add.ExecuteNonQuery();
            }
        }
        using (var backfill = _connection.CreateCommand())
        {
            // A row with id 12 and a NULL or blank key becomes CELL-12. This runs on every open
            // but changes only rows that still lack a key.
            backfill.CommandText = """
UPDATE cell
SET cell_key = 'CELL-' || id
WHERE cell_key IS NULL OR TRIM(cell_key) = '';
""";
            backfill.ExecuteNonQuery();
        }
        using var index = _connection.CreateCommand();
        // The index is built only after every row has received a key; from then on, inserting a
        // key that matches an existing one apart from ASCII case fails.
        index.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS cell_key_nocase ON cell (cell_key COLLATE NOCASE);";
        index.ExecuteNonQuery();
    }

    private void EnsureLastOpenedColumn()
    {
        using (var pragma = _connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA table_info(cell);";
            var hasColumn = false;
            // The reader's using scope ends with the enclosing block, so it is closed before the
            // ALTER below runs.
            using var reader = pragma.ExecuteReader();
            while (reader.Read())
                if (string.Equals(reader.GetString(1), "last_opened_at", StringComparison.OrdinalIgnoreCase))
                    hasColumn = true;
            if (hasColumn) return;
        }
        using var add = _connection.CreateCommand();
        add.CommandText = "ALTER TABLE cell ADD COLUMN last_opened_at TEXT;";
        add.ExecuteNonQuery();
    }

    private void EnsureSnapshotLabelsColumn()
    {
        using (var pragma = _connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA table_info(snapshot);";
            var hasColumn = false;
            using var reader = pragma.ExecuteReader();
            while (reader.Read())
                if (string.Equals(reader.GetString(1), "labels", StringComparison.OrdinalIgnoreCase))
                    hasColumn = true;
            if (hasColumn) return;
        }
        using var add = _connection.CreateCommand();
        // Adds the nullable labels column that ReadSnapshot reads by name and AddSnapshotLabel
        // writes.
        add.CommandText = "ALTER TABLE snapshot ADD COLUMN labels TEXT;";
        add.ExecuteNonQuery();
    }

    public void AddSnapshotLabel(int snapshotId, string label)
    {
        // A null, blank or whitespace label is ignored, as is an id with no snapshot row.
        var clean = (label ?? "").Trim();
        if (clean.Length == 0) return;
        var snapshot = GetSnapshot(snapshotId);
        if (snapshot is null) return;
        // Labels share one text column; it is split on the middle dot, entries are trimmed and
        // empty pieces dropped. With stored "release · tested", adding "Tested" changes nothing,
        // while adding "field" writes "release · tested · field".
        var labels = (snapshot.Labels ?? "")
            .Split('·', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        if (labels.Any(item => item.Equals(clean, StringComparison.OrdinalIgnoreCase))) return;
        labels.Add(clean);
        using var update = _connection.CreateCommand();
        update.CommandText = "UPDATE snapshot SET labels = $labels WHERE id = $id;";
        update.Parameters.AddWithValue("$id", snapshotId);
        // Rewrites the whole list with the separator " · ", which the split above trims back off
        // on the next call.
        update.Parameters.AddWithValue("$labels", string.Join(" · ", labels));
        update.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------
    // Read helpers
    // ------------------------------------------------------------------

    private static CellRecord ReadCell(SqliteDataReader reader)
    {
        // cell_key can be NULL on rows the backfill never reached.
        // Fall back to the legacy CELL-<id> derivation rather than
        // crashing the whole listing.
        var id = reader.GetInt32(reader.GetOrdinal("id"));
        // ReadString returns null only for SQL NULL, so a blank stored key is passed through
        // unchanged rather than replaced.
        var cellKey = ReadString(reader, "cell_key") ?? $"CELL-{id}";
        // Columns are found by name, so SELECT * stays correct even though columns added by ALTER
        // sit at the end of the table.
        return new CellRecord(
            id,
            cellKey,
            reader.GetString(reader.GetOrdinal("name")),
            reader.GetString(reader.GetOrdinal("controller")),
            ReadString(reader, "serial"),
            ReadString(reader, "last_host"),
            reader.GetString(reader.GetOrdinal("working_dir")),
            ReadInt(reader, "last_pull_id"),
            ReadString(reader, "last_pull_via"),
            ReadInt(reader, "last_save_id"),
            ReadInt(reader, "last_export_id"),
            ReadTime(reader, "last_opened_at"));
    }

    private static SnapshotRecord ReadSnapshot(SqliteDataReader reader)
    {
        // An unparseable created_at is replaced by the time of the read, so that record's time can
        // differ from one read to the next, while ListSnapshots still orders by the stored text.
        if (!DateTimeOffset.TryParse(reader.GetString(reader.GetOrdinal("created_at")), out var at))
            at = DateTimeOffset.UtcNow;
        return new SnapshotRecord(
            reader.GetInt32(reader.GetOrdinal("id")),
            reader.GetInt32(reader.GetOrdinal("cell_id")),
            at,
            reader.GetString(reader.GetOrdinal("trigger")),
            ReadInt(reader, "parent_id"),
            ReadString(reader, "note"),
            ReadString(reader, "source"),
            ReadString(reader, "labels"));
    }

    /// <summary>
    /// Kind text goes back through CellFileKinds.Parse, the counterpart of the Token call used on
    /// insert.
    /// </summary>
    private static SnapshotFileRecord ReadSnapshotFile(SqliteDataReader reader) =>
        new(
            reader.GetInt32(reader.GetOrdinal("snapshot_id")),
            CellFileKinds.Parse(reader.GetString(reader.GetOrdinal("kind"))),
            reader.GetString(reader.GetOrdinal("filename")),
            reader.GetString(reader.GetOrdinal("sha256")),
            ReadInt(reader, "rung_count"),
            ReadInt(reader, "named_count"));

    private static string? ReadString(SqliteDataReader reader, string column)
    {
        var index = reader.GetOrdinal(column);
        // Returns null for SQL NULL and otherwise the stored text.
        return reader.IsDBNull(index) ? null : reader.GetString(index);
    }

    private static int? ReadInt(SqliteDataReader reader, string column)
    {
        var index = reader.GetOrdinal(column);
        // GetInt32 reads the INTEGER column; null stands for SQL NULL.
        return reader.IsDBNull(index) ? null : reader.GetInt32(index);
    }

    private static DateTimeOffset? ReadTime(SqliteDataReader reader, string column)
    {
        int index;
        // Unlike ReadString and ReadInt, a failed column lookup that throws
        // IndexOutOfRangeException yields null instead of propagating.
        try { index = reader.GetOrdinal(column); }
        catch (IndexOutOfRangeException) { return null; }
        if (reader.IsDBNull(index)) return null;
        // Null also when the stored text does not parse as a date and time, so a bad value sorts
        // with never-opened cells only in this record, not in ListCells.
        return DateTimeOffset.TryParse(reader.GetString(index), out var value) ? value : null;
    }
}
