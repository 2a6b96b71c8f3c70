/*
 * Opens a read-only SQLite file of Concurrent I/O relay data and turns its rows into family, area
 * and signal records and into help topics. ResolvePath picks the file, Open connects to it, and
 * every query method makes its own command on that single connection, which stays open until
 * Dispose. HelpTopics reads the application rows and then builds each topic through BuildTopic,
 * which runs more queries for families, citations, texts and keywords. A lazily created shared
 * instance opens the default path the first time it is used.
 */
using LadderEditor.Core.Models;
using LadderEditor.Core.Templates;
using Microsoft.Data.Sqlite;

namespace LadderEditor.Core.Help;

/// <summary>
/// Reads the inline Concurrent I/O catalog from <c>data/cio-relays.db</c>.
/// </summary>
public sealed class CioRelayCatalog : IDisposable
{
    public const string FileName = "cio-relays.db";
    public const int SchemaVersion = 1;

    /// <summary>
    /// Opens at the resolved default path on first access; if the file is missing, Open throws from
    /// inside the Lazy factory.
    /// </summary>
    private static readonly Lazy<CioRelayCatalog> Shared = new(() => Open(null));

    private readonly SqliteConnection _connection;

    private CioRelayCatalog(SqliteConnection connection) => _connection = connection;

    /// <summary>
    /// Search order: an explicit directory, then data/ under the base directory, then data/ in up
    /// to eight ancestors, then the controller library's data directory.
    /// </summary>
    public static string ResolvePath(string? dataDirectory = null)
    {
        // The explicit directory wins without any check that the file exists there.
        if (!string.IsNullOrWhiteSpace(dataDirectory))
            return Path.Combine(dataDirectory, FileName);

        string shipped = Path.Combine(AppContext.BaseDirectory, "data", FileName);
        if (File.Exists(shipped))
            return shipped;

        string? walk = AppContext.BaseDirectory;
        // The first pass repeats the base-directory check, so at most seven parent folders are
        // tried beyond it; the loop stops early at a filesystem root.
        for (int i = 0; i < 8; i++)
        {
            string candidate = Path.Combine(walk!, "data", FileName);
            if (File.Exists(candidate))
                return candidate;

            var parent = Directory.GetParent(walk!);
            if (parent is null)
                break;
            walk = parent.FullName;
        }

        // Returned even when no file exists there, so Open reports the missing file.
        return Path.Combine(ControllerLibrary.ResolveDataDirectory(), FileName);
    }

    public static CioRelayCatalog SharedInstance => Shared.Value;

    public static CioRelayCatalog Open(string? path = null)
    {
        // A caller's path is used as given; only a null path triggers the search.
        string resolved = path ?? ResolvePath();
        if (!File.Exists(resolved))
            throw new FileNotFoundException(
                "CIO relay database was not found. Expected cio-relays.db next to the controller libraries.",
                resolved);
        // Read-only mode rejects writes, and with pooling off, Dispose releases the file handle.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = resolved,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return new CioRelayCatalog(connection);
    }

    /// <summary>
    /// Looks up the row whose id equals the enum name, e.g. the member's ToString text; a missing
    /// row throws rather than returning null.
    /// </summary>
    public CioRelayFamily Family(ControllerFamily family)
    {
        using var command = _connection.CreateCommand();
        command.CommandText =
            "SELECT id, display, manual, part_number, device_count, device_stride, table21 FROM family WHERE id = $id";
        command.Parameters.AddWithValue("$id", family.ToString());
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException($"Unknown controller family in cio-relays.db: {family}");
        // Column order in the SELECT must match the record's positional parameters.
        return new CioRelayFamily(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetInt32(4),
            reader.GetInt32(5),
            reader.GetString(6));
    }

    public string ManualCitation(ControllerFamily family)
    {
        CioRelayFamily row = Family(family);
        // Produces "display Concurrent I/O manual (part)", e.g. Display "X", Manual "M",
        // PartNumber "P" gives "X Concurrent I/O M (P)".
        return $"{row.Display} Concurrent I/O {row.Manual} ({row.PartNumber})";
    }

    /// <summary>
    /// Returns an empty list for a family with no area rows; rows come sorted by their first relay.
    /// </summary>
    public IReadOnlyList<CioRelayArea> Areas(ControllerFamily family)
    {
        using var command = _connection.CreateCommand();
        command.CommandText =
            "SELECT digit, name, first, last, points, ladder_write FROM area WHERE family = $id ORDER BY first";
        command.Parameters.AddWithValue("$id", family.ToString());

        var areas = new List<CioRelayArea>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            areas.Add(new CioRelayArea(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt32(2),
                reader.GetInt32(3),
                reader.GetInt32(4),
                reader.GetInt32(5) != 0));
        }

        return areas;
    }

    public IReadOnlyList<CioRelaySignal> Signals(ControllerFamily family, string application)
    {
        using var command = _connection.CreateCommand();
        // families holds a comma-separated list; wrapping it in commas lets "%,A,%" match the
        // entry A in "A,AB" but not a list that holds only AB.
        command.CommandText = """
            SELECT relay, last_relay, name, direction, application, group_name, note,
                   device_repeat, unit_stride
            FROM signal
            WHERE application = $app
              AND (',' || families || ',') LIKE $fam
            ORDER BY sort
            """;
        command.Parameters.AddWithValue("$app", application);
        command.Parameters.AddWithValue("$fam", "%," + family.ToString() + ",%");

        var signals = new List<CioRelaySignal>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Null last_relay and unit_stride stay null; a nonzero device_repeat becomes true.
            signals.Add(new CioRelaySignal(
                reader.GetInt32(0),
                reader.IsDBNull(1) ? null : reader.GetInt32(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetInt32(7) != 0,
                reader.IsDBNull(8) ? null : reader.GetInt32(8)));
        }

        return signals;
    }

    /// <summary>
    /// Returns the first signal whose range holds the relay, or null when none does.
    /// </summary>
    public CioRelaySignal? Find(ControllerFamily family, int relay)
    {
        using var command = _connection.CreateCommand();
        // A relay is inside a row when relay <= n <= last_relay, with a null last_relay meaning
        // the single relay. Single-relay rows beat ranges, then common-in/common-out rows beat
        // others, then sort order decides; e.g. n = 100 matched by both 100 and 96–103 picks 100.
        command.CommandText = """
            SELECT relay, last_relay, name, direction, application, group_name, note,
                   device_repeat, unit_stride
            FROM signal
            WHERE (',' || families || ',') LIKE $fam
              AND relay <= $n
              AND COALESCE(last_relay, relay) >= $n
            ORDER BY CASE WHEN last_relay IS NULL OR last_relay = relay THEN 0 ELSE 1 END,
                     CASE WHEN application IN ('common-in','common-out') THEN 0 ELSE 1 END,
                     sort
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$fam", "%," + family.ToString() + ",%");
        command.Parameters.AddWithValue("$n", relay);

        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new CioRelaySignal(
                reader.GetInt32(0),
                reader.IsDBNull(1) ? null : reader.GetInt32(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetInt32(7) != 0,
                reader.IsDBNull(8) ? null : reader.GetInt32(8))
            : null;
    }

    /// <summary>
    /// Builds one topic per application row in sort order; each topic runs several further queries.
    /// </summary>
    internal IReadOnlyList<HelpTopic> HelpTopics()
    {
        var topics = new List<HelpTopic>();

        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT id, help_id, title, summary FROM application ORDER BY sort";

        using var reader = command.ExecuteReader();
        // All application rows are gathered into a list before any topic is built.
        var rows = new List<(string Id, string HelpId, string Title, string Summary)>();
        while (reader.Read())
        {
            rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        }

        foreach ((string applicationId, string helpId, string title, string summary) in rows)
        {
            topics.Add(BuildTopic(applicationId, helpId, title, summary));
        }

        return topics;
    }

    private HelpTopic BuildTopic(string application, string helpId, string title, string summary)
    {
        // Each family row leads to a ManualCitation lookup, and overview rows query the family
        // once more for its Table 2-1 text.
        var families = ApplicationFamilies(application);
        var familyNotes = new Dictionary<ControllerFamily, string>();
        foreach ((string familyId, string note) in families)
        {
            // Ids that are not enum names get no note but still count toward families.Count below.
            if (!Enum.TryParse(familyId, out ControllerFamily parsed))
                continue;

            string citation = ManualCitation(parsed);
            // Notes are joined to the citation with two spaces; an empty note leaves the citation
            // alone.
            if (application == "overview")
                familyNotes[parsed] = citation + "  Table 2-1: " + Family(parsed).Table21;
            else if (note.Length > 0)
                familyNotes[parsed] = citation + "  " + note;
            else
                familyNotes[parsed] = citation;
        }

        IReadOnlyList<string> description = Texts(application, "description");
        // When Outline returns sections, Description is emptied so the text is not shown twice.
        IReadOnlyList<HelpSection> outline = ApplicationCioHelp.Outline(application, description);

        // AppliesTo is null when the number of family rows equals the number of enum members;
        // otherwise it matches a family by its enum name. Overview topics have no
        // SignalApplication.
        return new HelpTopic
        {
            Id = helpId,
            Title = title,
            Category = ApplicationCioHelp.Category,
            Summary = summary,
            Description = outline.Count > 0 ? [] : description,
            Sections = outline,
            Notes = Texts(application, "note"),
            Keywords = Keywords(application),
            SignalApplication = application == "overview" ? null : application,
            Related = ApplicationCioHelp.Related(application),
            ManualReference = "Concurrent I/O — " + helpId,
            AppliesTo = families.Count == Enum.GetValues<ControllerFamily>().Length
                ? null
                : family => families.Any(f => f.Id == family.ToString()),
            FamilyNote = family => familyNotes.GetValueOrDefault(family),
        };
    }

    /// <summary>
    /// Returns one (family id, note) pair per application_family row, in database order.
    /// </summary>
    private List<(string Id, string Note)> ApplicationFamilies(string application)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT family, note FROM application_family WHERE application = $app";
        command.Parameters.AddWithValue("$app", application);

        var rows = new List<(string, string)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add((reader.GetString(0), reader.GetString(1)));
        return rows;
    }

    /// <summary>
    /// Returns the help_text entries of one kind, such as "description" or "note", in seq order.
    /// </summary>
    private IReadOnlyList<string> Texts(string application, string kind)
    {
        using var command = _connection.CreateCommand();
        command.CommandText =
            "SELECT text FROM help_text WHERE application = $app AND kind = $kind ORDER BY seq";
        command.Parameters.AddWithValue("$app", application);
        command.Parameters.AddWithValue("$kind", kind);

        var rows = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(reader.GetString(0));
        return rows;
    }

    /// <summary>
    /// No ORDER BY, so keywords come in whatever order SQLite returns them.
    /// </summary>
    private IReadOnlyList<string> Keywords(string application)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT word FROM keyword WHERE application = $app";
        command.Parameters.AddWithValue("$app", application);

        var rows = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(reader.GetString(0));
        return rows;
    }

    /// <summary>
    /// Pads to five digits: (8, null) gives "#00008", (8, 15) gives "#00008–#00015", and a last
    /// equal to the relay collapses to one address.
    /// </summary>
    public static string FormatAddress(int relay, int? last) =>
        last is null || last == relay ? $"#{relay:00000}" : $"#{relay:00000}–#{last:00000}";

    /// <summary>
    /// Closes the single connection; query methods on this instance cannot run after it.
    /// </summary>
    public void Dispose() => _connection.Dispose();
}
