using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LadderEditor.Core.Config;
using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;

namespace LadderEditor.Core.Templates;

/// <summary>
/// The outcome of importing one controller's library.
/// </summary>
public sealed record ImportResult(
	ControllerFamily Family,
	string Path,
	int Templates,
	IReadOnlyList<string> Errors);

/// <summary>
/// Builds a controller's template library from its installed template tree.
///
/// The tree is read in place and never copied in; only the parsed templates
/// and their names are stored in the library.
/// </summary>
public static class MotomanImporter
{
	/// <summary>
	/// Builds every brand's library. A brand whose template tree is absent on
	/// this machine imports zero templates and is reported, rather than failing
	/// the rest.
	/// </summary>
	public static IReadOnlyList<ImportResult> ImportAll(string dataDirectory)
	{
		Directory.CreateDirectory(dataDirectory);

		var results = new List<ImportResult>();
		foreach (ControllerProfile profile in ControllerProfile.All)
			results.Add(Import(profile.Family, dataDirectory));
		return results;
	}

	public static ImportResult Import(ControllerFamily family, string dataDirectory)
	{
		ControllerProfile profile = ControllerProfile.Of(family);
		string outputPath = Path.Combine(dataDirectory, profile.LibraryFileName);

		var errors = new List<string>();
		int count = 0;

		using ControllerLibrary library = ControllerLibrary.Create(family, outputPath);
		// The whole import, failures included, commits as one transaction; a crash before the
		// commit leaves only the empty schema from Create.
		library.BeginBatch();
		library.SetMeta("source", profile.InstallFolder);
		library.SetMeta("imported", DateTime.UtcNow.ToString("O"));

		// A missing folder still commits the metadata, so the library exists with zero templates
		// and the reason is recorded in errors.
		if (!Directory.Exists(profile.TemplateFolder))
		{
			errors.Add($"Motoman template folder not found: {profile.TemplateFolder}");
			library.CommitBatch();
			return new ImportResult(family, outputPath, 0, errors);
		}

		// On a case-insensitive file system both patterns can return the same
		// files; each one is imported only once.
		string[] files = [.. Directory.GetFiles(profile.TemplateFolder, "Cio_*.tl")
			.Concat(Directory.GetFiles(profile.TemplateFolder, "CIO_*.TL"))
			.Distinct(StringComparer.OrdinalIgnoreCase)];

		foreach (string templatePath in files)
		{
			// Files whose names do not parse into an application and locale are skipped silently,
			// without an error entry.
			if (!TemplateCatalog.TryParseTemplateFile(Path.GetFileName(templatePath), out string application, out string locale))
				continue;

			// The template's own extension is passed so its NAM file is looked up with the
			// matching case.
			string? namPath = TemplateCatalog.FindNam(profile.TemplateFolder, application, locale, Path.GetExtension(templatePath));
			if (namPath is null)
			{
				errors.Add($"{application} ({locale}) is missing a NAM file.");
				continue;
			}

			try
			{
				CioProgram program = CioParser.ParseFile(templatePath);
				program.Names = NamParser.ParseFile(namPath);

				library.UpsertTemplate(
					new LadderTemplateInfo(application, TemplateCatalog.Humanize(application), locale),
					program);
				count++;
			}
			catch (Exception error)
			{
				errors.Add($"{application} ({locale}): {error.Message}");
			}
		}

		// The stored count covers only templates that were written, not files that were skipped or
		// failed.
		library.SetMeta("templates", count.ToString());
		library.CommitBatch();
		return new ImportResult(family, outputPath, count, errors);
	}
}
