using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;

namespace LadderEditor.Core.Templates;

/// <summary>
/// One application template: a CIO/NAM file pair or an entry in a controller's template library.
/// </summary>
public sealed record LadderTemplate(
    string Application,
    string DisplayName,
    string CioPath,
    string NamPath,
    ControllerFamily Family,
    string Locale = "us")
{
    /// <summary>Loads this application from its installed CIO/NAM template files.</summary>
    public CioProgram Load()
    {
        // A non-blank CioPath means an installed file pair; a blank one falls back to the
        // controller's template library.
        if (!string.IsNullOrWhiteSpace(CioPath))
        {
            var program = CioParser.ParseFile(CioPath);
            // The NAM file is optional here, so a missing one leaves the program's names as the
            // parser produced them.
            if (!string.IsNullOrWhiteSpace(NamPath) && File.Exists(NamPath))
            {
                program.Names = NamParser.ParseFile(NamPath);
            }

            return program;
        }

        // Throws rather than returning null when the family has no library and there is no CIO
        // file to read.
        using var library = ControllerLibrary.TryOpen(Family)
            ?? throw new FileNotFoundException($"No {Family} template library is available.");

        return library.Load(Application, Locale);
    }
}

/// <summary>
/// Finds application template pairs in an installed template folder.
/// </summary>
public static class TemplateCatalog
{
    /// <summary>
    /// The selected controller's default template folder.
    /// </summary>
    public static string DefaultInstallFolder => ControllerProfile.Dx200.TemplateFolder;

    /// <summary>
    /// Gives the default folder even when it returns false, so callers can show the path that was
    /// looked for.
    /// </summary>
    public static bool TryGetDefaultFolder(out string folder)
    {
        folder = DefaultInstallFolder;
        return Directory.Exists(folder);
    }

    /// <summary>
    /// Every runnable Cio_*.tl/Nam_* pair in a folder. Empty when the folder
    /// is not installed on this machine.
    /// </summary>
    public static IReadOnlyList<LadderTemplate> Discover(string? folder = null)
        => DiscoverInFolder(folder ?? DefaultInstallFolder,
                            ControllerFamily.Dx200, "us");

    /// <summary>
    /// Every selectable application for a family, taken from the controller's
    /// template library when one is available, otherwise from its template folder.
    /// </summary>
    public static IReadOnlyList<LadderTemplate> Discover(ControllerFamily family, string locale = "us")
    {
        // A library, when present, replaces the folder scan entirely; the folder is used only when
        // TryOpen returns null.
        using var library = ControllerLibrary.TryOpen(family);
        if (library is not null)
        {
            return library.ListTemplates(locale);
        }

        return DiscoverInFolder(ControllerProfile.Of(family).TemplateFolder,
                                family, locale);
    }

    /// <summary>Every application catalogued for every supported controller.</summary>
    public static IReadOnlyList<LadderTemplate> DiscoverAll()
    {
        var templates = new List<LadderTemplate>();
        foreach (ControllerProfile profile in ControllerProfile.All)
        {
            // Each family's list is added in turn, so the result is grouped by profile order,
            // sorted only within a group that came from a folder.
            templates.AddRange(Discover(profile.Family));
        }

        return templates;
    }

    /// <summary>Discovery against an explicit folder.</summary>
    public static IReadOnlyList<LadderTemplate> DiscoverInFolder(
        string folder, ControllerFamily family, string locale = "us")
    {
        // A missing folder yields an empty list, so discovery never throws for an uninstalled
        // controller.
        if (!Directory.Exists(folder))
        {
            return Array.Empty<LadderTemplate>();
        }

        var templates = new List<LadderTemplate>();
        // The two patterns can return the same file, so Distinct with ignore-case keeps a single
        // entry per path.
        foreach (var cio in Directory.GetFiles(folder, "Cio_*.tl")
                     .Concat(Directory.GetFiles(folder, "CIO_*.TL"))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Files outside the naming convention and files for another locale are skipped.
            if (!TryParseTemplateFile(Path.GetFileName(cio), out var key, out var fileLocale)
                || !fileLocale.Equals(locale, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var nam = FindNam(folder, key, fileLocale, Path.GetExtension(cio));
            // A CIO file without a matching NAM file is left out, since only complete pairs are
            // listed.
            if (nam is null)
            {
                continue;
            }

            templates.Add(new LadderTemplate(key, Humanize(key), cio, nam, family, fileLocale));
        }

        // Sorting by display name ignores case so that "abc" and "ABC" sort together.
        return templates.OrderBy(t => t.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The application key from a Cio_* template file name; <c>false</c>
    /// when the name does not match the convention.
    /// </summary>
    public static bool TryGetApplicationKey(string fileName, out string key)
        => TryParseTemplateFile(fileName, out key, out _);

    public static bool TryParseTemplateFile(string fileName, out string key, out string locale)
    {
        key = "";
        locale = "us";
        // "Cio_X.tl" is the shortest valid name, with a one-character key and no locale, so
        // anything shorter cannot match.
        if (fileName.Length < "Cio_X.tl".Length
            || (!fileName.StartsWith("Cio_", StringComparison.OrdinalIgnoreCase)
                && !fileName.StartsWith("CIO_", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var stem = fileName[4..];
        if (!stem.EndsWith(".tl", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Drops ".tl"; for example, "Cio_Weld_us.tl" leaves "Weld_us", which gives key "Weld" and
        // locale "us".
        stem = stem[..^3];
        if (stem.EndsWith("_us", StringComparison.OrdinalIgnoreCase))
        {
            locale = "us";
            key = stem[..^3];
            // A name that is only a locale suffix, such as "Cio__us.tl", gives an empty key and is
            // rejected.
            return key.Length > 0;
        }

        if (stem.EndsWith("_jp", StringComparison.OrdinalIgnoreCase))
        {
            locale = "jp";
            key = stem[..^3];
            return key.Length > 0;
        }

        // A stem with no "_us" or "_jp" suffix fails, so unsuffixed template files are never
        // discovered.
        return false;
    }

    /// <summary>The matching NAM_*_us/NAM_*_jp file for an application key.</summary>
    public static string? FindNam(string folder, string key, string locale, string extension)
    {
        var localeSuffix = "_" + locale;
        var candidates = new[]
        {
            Path.Combine(folder, $"Nam_{key}{localeSuffix}{extension}"),
            Path.Combine(folder, $"NAM_{key}{localeSuffix.ToUpperInvariant()}{extension}"),
            Path.Combine(folder, $"Nam_{key}{localeSuffix}.tl"),
            Path.Combine(folder, $"NAM_{key}{localeSuffix.ToUpperInvariant()}.TL"),
        };

        // The candidates are tried in order: the CIO file's own extension first, then ".tl" in
        // either case.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// For example, "Arc_Weld(2)" becomes "Arc Weld (2)".
    /// </summary>
    public static string Humanize(string key) => key
        .Replace("_", " ", StringComparison.Ordinal)
        .Replace("(", " (", StringComparison.Ordinal);
}
