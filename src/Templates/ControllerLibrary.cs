/*
 * Stores ladder templates and their I/O names in one SQLite file per controller family, and reads
 * them back. Static members find the data directory and file path, then either build a fresh file
 * with its schema and seed meta rows (Create) or open an existing one read-only (TryOpen).
 * Instances answer queries by application and locale and write templates, lowercasing the locale
 * for every stored value and every WHERE clause. Every command is made through CreateCommand, so
 * commands issued between BeginBatch and CommitBatch share one transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LadderEditor.Core.Config;
using LadderEditor.Core.Documents;
using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;
using Microsoft.Data.Sqlite;

namespace LadderEditor.Core.Templates;

/// <summary>
/// A controller's template library: one SQLite database per controller
/// family, holding that family's whole template set together with the
/// I/O names of each template.
/// </summary>
public sealed class ControllerLibrary : IDisposable
{
	/// <summary>
	/// Owned by this instance for its whole life and closed only in Dispose.
	/// </summary>
	private readonly SqliteConnection _connection;
	/// <summary>
	/// Set only between BeginBatch and CommitBatch; CreateCommand attaches it to every command made
	/// in that span.
	/// </summary>
	private SqliteTransaction? _transaction;

	private ControllerLibrary(SqliteConnection connection, ControllerProfile profile)
	{
		_connection = connection;
		Profile = profile;
	}

	public ControllerProfile Profile { get; }

	// ---------------------------------------------------------------------
	// Locating a library

	/// <summary>
	/// The directory template libraries live in: next to the executable for an
	/// installed or portable build, or up the tree from a development build.
	/// </summary>
	public static string ResolveDataDirectory()
	{
		// A build that ships its libraries beside the executable wins before any search up the
		// tree.
		string shipped = Path.Combine(AppContext.BaseDirectory, "data");
		if (HasLibraries(shipped))
			return shipped;

		string directory = AppContext.BaseDirectory;
		// Climbs at most eight levels. For example, from bin/Debug/net8.0/ the climb reaches a
		// repository-level data folder within three or four steps. The first pass looks again at
		// the base directory itself.
		for (int i = 0; i < 8; i++)
		{
			string candidate = Path.Combine(directory, "data");
			if (HasLibraries(candidate))
				return candidate;

			DirectoryInfo? parent = Directory.GetParent(directory);
			// Reaching the file-system root ends the climb early.
			if (parent is null)
				break;
			directory = parent.FullName;
		}

		// Nothing shipped: an import creates the user's own library here.
		return AppInfo.LocalDataRoot("data");
	}

	public static string LibraryPath(ControllerFamily family, string? dataDirectory = null)
	{
		// With no directory given, the search in ResolveDataDirectory runs again on every call.
		string directory = dataDirectory ?? ResolveDataDirectory();
		return Path.Combine(directory, ControllerProfile.Of(family).LibraryFileName);
	}

	public static bool Exists(ControllerFamily family, string? dataDirectory = null)
		=> File.Exists(LibraryPath(family, dataDirectory));

	// ---------------------------------------------------------------------
	// Lifecycle

	/// <summary>
	/// Creates (or replaces) the library file for a family, schema included.
	/// </summary>
	public static ControllerLibrary Create(ControllerFamily family, string path)
	{
		string? directory = Path.GetDirectoryName(path);
		if (!string.IsNullOrWhiteSpace(directory))
			Directory.CreateDirectory(directory);
		// Initialize uses plain CREATE TABLE, so an old file must be removed first or the schema
		// step would fail on tables that already exist.
		if (File.Exists(path))
			File.Delete(path);

		// ReadWriteCreate makes the file, because it was just deleted or never existed.
		var connection = Open(path, readOnly: false);
		Initialize(connection, ControllerProfile.Of(family));
		return new ControllerLibrary(connection, ControllerProfile.Of(family));
	}

	/// <summary>Opens a library read-only, or returns null if it does not exist.</summary>
	public static ControllerLibrary? TryOpen(ControllerFamily family, string? dataDirectory = null)
	{
		string path = LibraryPath(family, dataDirectory);
		if (!File.Exists(path))
			return null;

		var connection = Open(path, readOnly: true);
		return new ControllerLibrary(connection, ControllerProfile.Of(family));
	}

	/// <summary>
	/// Batches writes into one transaction. Importing many templates commits
	/// once this way instead of once per row.
	/// </summary>
	public void BeginBatch()
	{
		// Microsoft.Data.Sqlite rolls back a transaction that is disposed without a commit.
		// Calling BeginBatch twice therefore discards the writes from the first batch.
		_transaction?.Dispose();
		_transaction = _connection.BeginTransaction();
	}

	public void CommitBatch()
	{
		// With no batch open, all three statements do nothing, so a stray CommitBatch is harmless.
		_transaction?.Commit();
		_transaction?.Dispose();
		_transaction = null;
	}

	// ---------------------------------------------------------------------
	// Queries

	public IReadOnlyList<LadderTemplate> ListTemplates(string locale = "us")
	{
		using var command = CreateCommand();
		command.CommandText =
			"SELECT application, display_name FROM templates WHERE locale = $locale " +
			"ORDER BY display_name COLLATE NOCASE";
		// Stored locales are lowercase, so "US" and "us" match the same rows. The returned
		// templates still carry the locale exactly as the caller passed it.
		command.Parameters.AddWithValue("$locale", locale.ToLowerInvariant());

		var results = new List<LadderTemplate>();
		using SqliteDataReader reader = command.ExecuteReader();
		while (reader.Read())
		{
			// Only the catalog columns are read. The two null slots are left empty, and Load
			// fetches the full document on demand.
			results.Add(new LadderTemplate(
				reader.GetString(0),
				reader.GetString(1),
				null, null,
				Profile.Family,
				locale));
		}
		return results;
	}

	public IReadOnlyList<ApplicationRef> ListApplications(string locale = "us")
	{
		using var command = CreateCommand();
		command.CommandText =
			"SELECT application, display_name, IFNULL(name,''), IFNULL(cioap,'') " +
			"FROM templates WHERE locale = $locale";
		command.Parameters.AddWithValue("$locale", locale.ToLowerInvariant());

		var results = new List<ApplicationRef>();
		using SqliteDataReader reader = command.ExecuteReader();
		while (reader.Read())
		{
			results.Add(new ApplicationRef(
				reader.GetString(0),
				reader.GetString(1),
				reader.GetString(2),
				reader.GetString(3)));
		}
		return results;
	}

	public NameTable? LoadNames(string application, string locale = "us")
	{
		using var command = CreateCommand();
		command.CommandText =
			"SELECT kind, address, IFNULL(short_name,''), IFNULL(long_name,'')\n" +
			"FROM io_names\n" +
			"WHERE application = $app AND locale = $locale";
		command.Parameters.AddWithValue("$app", application);
		command.Parameters.AddWithValue("$locale", locale.ToLowerInvariant());

		// The table is tagged with the application it was loaded for.
		var names = new NameTable { Type = application };
		using SqliteDataReader reader = command.ExecuteReader();
		while (reader.Read())
		{
			string kind = reader.GetString(0);
			int address = reader.GetInt32(1);
			string shortName = reader.GetString(2);
			string longName = reader.GetString(3);

			// The kind is compared case-insensitively, and any kind other than "register" is filed
			// as a relay.
			if (kind.Equals("register", StringComparison.OrdinalIgnoreCase))
				names.SetRegister(address, shortName, longName);
			else
				names.SetRelay(address, shortName, longName);
		}

		// The null test looks only at NamedRelayCount, so register entries alone still give null.
		return names.NamedRelayCount == 0 ? null : names;
	}

	/// <summary>
	/// Names for the program actually loaded: the template whose
	/// <c>NAME</c> and <c>CIOAP</c> match it, else the catalog's fallback
	/// application.
	/// </summary>
	public (string Application, NameTable Names)? LoadNamesFor(CioProgram program, string locale = "us")
	{
		IReadOnlyList<ApplicationRef> applications = ListApplications(locale);

		// The catalog first looks for a template matching the program's NAME and CIOAP, and falls
		// back to its default only when that finds nothing. Both steps search the same
		// locale-filtered list.
		string? application =
			ApplicationCatalog.Resolve(applications, program.Name, program.Cioap)
			?? ApplicationCatalog.FallbackApplication(applications);

		if (application is null)
			return null;

		NameTable? names = LoadNames(application, locale);
		// An application that resolves but has no stored names still gives null, not a pair with
		// an empty table.
		return names is null ? null : (application, names);
	}

	public CioProgram Load(string application, string locale = "us")
	{
		using var command = CreateCommand();
		command.CommandText =
			"SELECT document FROM templates WHERE application = $app AND locale = $locale";
		command.Parameters.AddWithValue("$app", application);
		command.Parameters.AddWithValue("$locale", locale.ToLowerInvariant());

		// ExecuteScalar returns null when no row matches, and that becomes a FileNotFoundException
		// naming the application, locale and library.
		string? document = command.ExecuteScalar() as string
			?? throw new FileNotFoundException(
				$"Template '{application}' ({locale}) was not found in {Profile.DisplayName}.");

		// The text was produced by CioWriter in UpsertTemplate, so loading parses back what was
		// written.
		return CioParser.Parse(document);
	}

	// ---------------------------------------------------------------------
	// Writes

	public void UpsertTemplate(LadderTemplateInfo info, CioProgram program)
	{
		// The program is serialized before any row is touched, so an exception from the writer
		// leaves the database unchanged.
		string document = CioWriter.Write(program);

		using (var upsert = CreateCommand())
		{
			// The conflict target is the UNIQUE (application, locale) constraint. A re-import
			// updates the existing row in place and keeps its id.
			upsert.CommandText =
				"INSERT INTO templates (application, display_name, locale, name, cioap, document)\n" +
				"VALUES ($app, $display, $locale, $name, $cioap, $document)\n" +
				"ON CONFLICT(application, locale) DO UPDATE SET\n" +
				"    display_name = excluded.display_name,\n" +
				"    name = excluded.name,\n" +
				"    cioap = excluded.cioap,\n" +
				"    document = excluded.document";
			upsert.Parameters.AddWithValue("$app", info.Application);
			upsert.Parameters.AddWithValue("$display", info.DisplayName);
			upsert.Parameters.AddWithValue("$locale", info.Locale.ToLowerInvariant());
			upsert.Parameters.AddWithValue("$name", program.Name);
			upsert.Parameters.AddWithValue("$cioap", program.Cioap);
			upsert.Parameters.AddWithValue("$document", document);
			upsert.ExecuteNonQuery();
		}

		// Replace this application's names rather than merging them.
		using (var delete = CreateCommand())
		{
			// Deleting the old rows first has two effects. Addresses dropped from the program do
			// not survive, and re-inserting an existing address cannot break the io_names primary
			// key.
			delete.CommandText = "DELETE FROM io_names WHERE application = $app AND locale = $locale";
			delete.Parameters.AddWithValue("$app", info.Application);
			delete.Parameters.AddWithValue("$locale", info.Locale.ToLowerInvariant());
			delete.ExecuteNonQuery();
		}

		using var insert = CreateCommand();
		insert.CommandText =
			"INSERT INTO io_names (kind, address, short_name, long_name, application, locale)\n" +
			"VALUES ($kind, $address, $short, $long, $app, $locale)";
		// The parameters are built once and their values reassigned for each row, so a single
		// prepared INSERT serves every name.
		var kind = insert.CreateParameter(); kind.ParameterName = "$kind";
		var address = insert.CreateParameter(); address.ParameterName = "$address";
		var shortName = insert.CreateParameter(); shortName.ParameterName = "$short";
		var longName = insert.CreateParameter(); longName.ParameterName = "$long";
		var application = insert.CreateParameter(); application.ParameterName = "$app"; application.Value = info.Application;
		var locale = insert.CreateParameter(); locale.ParameterName = "$locale"; locale.Value = info.Locale.ToLowerInvariant();
		insert.Parameters.Add(kind);
		insert.Parameters.Add(address);
		insert.Parameters.Add(shortName);
		insert.Parameters.Add(longName);
		insert.Parameters.Add(application);
		insert.Parameters.Add(locale);

		foreach (var (number, entry) in program.Names.Relays)
		{
			// Entries with a blank display are not stored, so only named addresses reach the
			// table.
			if (string.IsNullOrWhiteSpace(entry.Display))
				continue;
			kind.Value = "relay"; address.Value = number;
			shortName.Value = entry.ShortName; longName.Value = entry.LongName;
			insert.ExecuteNonQuery();
		}

		// Registers go in after relays. The kind column keeps a relay and a register with the same
		// number from colliding on the primary key.
		foreach (var (number, entry) in program.Names.Registers)
		{
			if (string.IsNullOrWhiteSpace(entry.Display))
				continue;
			kind.Value = "register"; address.Value = number;
			shortName.Value = entry.ShortName; longName.Value = entry.LongName;
			insert.ExecuteNonQuery();
		}
	}

	/// <summary>
	/// Inserts a key or overwrites its value. Create seeds family, marker and display, and later
	/// calls may replace or add keys.
	/// </summary>
	public void SetMeta(string key, string value)
	{
		using var command = CreateCommand();
		command.CommandText =
			"INSERT INTO meta (key, value) VALUES ($key, $value)\n" +
			"ON CONFLICT(key) DO UPDATE SET value = excluded.value";
		command.Parameters.AddWithValue("$key", key);
		command.Parameters.AddWithValue("$value", value);
		command.ExecuteNonQuery();
	}

	// ---------------------------------------------------------------------

	public void Dispose()
	{
		// The transaction is disposed first, which rolls back an uncommitted batch, and then the
		// connection is closed.
		_transaction?.Dispose();
		_connection.Dispose();
	}

	private SqliteCommand CreateCommand()
	{
		SqliteCommand command = _connection.CreateCommand();
		// Microsoft.Data.Sqlite rejects a command run on a connection with an active transaction
		// unless the command is enlisted in it, so this step must not be skipped.
		if (_transaction is not null)
			command.Transaction = _transaction;
		return command;
	}

	/// <summary>
	/// A folder counts as holding libraries when it has at least one *.ledb file, whatever family
	/// it belongs to.
	/// </summary>
	private static bool HasLibraries(string directory)
		=> Directory.Exists(directory) && Directory.GetFiles(directory, "*.ledb").Length > 0;

	// ---------------------------------------------------------------------
	// Schema -- v1, kept deliberately flat.

	private static SqliteConnection Open(string path, bool readOnly)
	{
		var builder = new SqliteConnectionStringBuilder
		{
			DataSource = path,
			Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
			// Pooling a single local file buys nothing and fights file replacement.
			Pooling = false,
		};

		var connection = new SqliteConnection(builder.ToString());
		connection.Open();
		return connection;
	}

	/// <summary>
	/// Builds all three tables and the first meta rows in a single batch of statements. The
	/// statements have no IF NOT EXISTS, so this runs only on a new, empty file.
	/// </summary>
	private static void Initialize(SqliteConnection connection, ControllerProfile profile)
	{
		using var command = connection.CreateCommand();
		command.CommandText =
			"CREATE TABLE meta (\n" +
			"    key TEXT PRIMARY KEY,\n" +
			"    value TEXT NOT NULL\n" +
			");\n" +
			"CREATE TABLE templates (\n" +
			"    id INTEGER PRIMARY KEY,\n" +
			"    application TEXT NOT NULL,\n" +
			"    display_name TEXT NOT NULL,\n" +
			"    locale TEXT NOT NULL,\n" +
			"    name TEXT,\n" +
			"    cioap TEXT,\n" +
			"    document TEXT NOT NULL,\n" +
			"    UNIQUE (application, locale)\n" +
			");\n" +
			"CREATE TABLE io_names (\n" +
			"    kind TEXT NOT NULL,\n" +
			"    address INTEGER NOT NULL,\n" +
			"    short_name TEXT,\n" +
			"    long_name TEXT,\n" +
			"    application TEXT NOT NULL,\n" +
			"    locale TEXT NOT NULL,\n" +
			"    PRIMARY KEY (kind, address, application, locale)\n" +
			");\n" +
			"INSERT INTO meta (key, value) VALUES\n" +
			"    ('family', $family),\n" +
			"    ('marker', $marker),\n" +
			"    ('display', $display);";
		// The family is stored as its enum name, so renaming an enum member changes the value
		// written to new files.
		command.Parameters.AddWithValue("$family", profile.Family.ToString());
		command.Parameters.AddWithValue("$marker", profile.Marker);
		command.Parameters.AddWithValue("$display", profile.DisplayName);
		command.ExecuteNonQuery();
	}
}

/// <summary>
/// Identifies one template as it is stored in a library.
/// </summary>
public readonly record struct LadderTemplateInfo(string Application, string DisplayName, string Locale);
