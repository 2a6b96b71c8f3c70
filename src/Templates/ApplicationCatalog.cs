/*
 * Picks which application in a supplied list a ladder project belongs to, and derives the stem of
 * the project's .NAM file. Resolve makes three passes over the project's tokens: an exact match,
 * then a curated alias, then a prefix match. The first pass to find anything wins, and within a
 * pass Best prefers the plainest variant name. FallbackApplication supplies a general or handling
 * entry when Resolve finds nothing. NamFileStem looks its tokens up in a separate stem table, then
 * accepts any plain alphanumeric token, and otherwise returns "APPLICATION".
 */
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Templates;

public sealed record ApplicationRef(string Application, string DisplayName, string Name, string Cioap);

public static class ApplicationCatalog
{
    /// <summary>
    /// Keys match case-insensitively. Resolve's alias pass compares the values exactly or as
    /// prefixes of Application and Cioap, so "SPOT" can select a "SPOT(AIR)" row.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Aliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Turf names -> bundled applications
            ["HANDLING"] = "HAND", ["HAND"] = "HAND",
            ["STANDARD"] = "GENERAL", ["GENERAL"] = "GENERAL", ["GENERAL-PURPOSE"] = "GENERAL", ["GENERAL PURPOSE"] = "GENERAL",
            ["ARCWELD"] = "ARC", ["ARC WELD"] = "ARC", ["ARC WELDING"] = "ARC", ["ARC"] = "ARC",
            ["PAINTING"] = "PAINT", ["PAINT"] = "PAINT",
            ["PAINTING (NON-PURGE)"] = "PNTNP", ["PAINTING NON-PURGE"] = "PNTNP", ["PNTNP"] = "PNTNP",
            ["SEALING"] = "SEAL",
            ["SPOT"] = "SPOT(AIR)", ["SPOT AIR"] = "SPOT(AIR)", ["SPOT(AIR)"] = "SPOT(AIR)",
            ["SPOT MOTOR"] = "SPOT(MOTOR)", ["SPOT(MOTOR)"] = "SPOT(MOTOR)",
            ["JIGLESS"] = "JIGLESS",
            ["AIRGUN"] = "AIRGUN", ["MOTORGUN"] = "MOTORGUN",
        };

    /// <summary>
    /// Contains every value NamStems maps to, plus some alternative spellings and "IONAME".
    /// </summary>
    public static IReadOnlyList<string> KnownNamStems { get; } = new[]
    {
        "HANDLING", "GENERAL", "STANDARD", "ARC", "ARCWELD", "PAINT", "PAINTING",
        "PNTNP", "SEAL", "SEALING", "SPOT", "SPOTMOTOR", "JIGLESS", "AIRGUN",
        "MOTORGUN", "APPLICATION", "IONAME"
    };

    /// <summary>
    /// Unlike Aliases, this folds AIRGUN into SPOT and MOTORGUN into SPOTMOTOR. It also sends
    /// "USER" to the generic "APPLICATION" stem.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NamStems =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["HAND"] = "HANDLING", ["HANDLING"] = "HANDLING",
            ["GENERAL"] = "GENERAL", ["STANDARD"] = "GENERAL", ["GENERAL-PURPOSE"] = "GENERAL", ["GENERAL PURPOSE"] = "GENERAL",
            ["ARC"] = "ARC", ["ARCWELD"] = "ARC", ["ARC WELD"] = "ARC", ["ARC WELDING"] = "ARC",
            ["PAINT"] = "PAINT", ["PAINTING"] = "PAINT",
            ["PNTNP"] = "PNTNP", ["PAINTING (NON-PURGE)"] = "PNTNP", ["PAINTING NON-PURGE"] = "PNTNP",
            ["SEAL"] = "SEAL", ["SEALING"] = "SEAL",
            ["SPOT"] = "SPOT", ["SPOT AIR"] = "SPOT", ["SPOT(AIR)"] = "SPOT", ["AIRGUN"] = "SPOT",
            ["SPOT MOTOR"] = "SPOTMOTOR", ["SPOT(MOTOR)"] = "SPOTMOTOR", ["MOTORGUN"] = "SPOTMOTOR",
            ["JIGLESS"] = "JIGLESS",
            ["USER"] = "APPLICATION",
        };

    /// <summary>
    /// Tokens are tried in the order cioap, then name. Each pass loops over both tokens, so an
    /// exact match on the name beats an alias match on cioap.
    /// </summary>
    public static string? Resolve(IEnumerable<ApplicationRef> applications, string name, string cioap)
    {
        // Materialised once because every pass enumerates the rows again.
        var rows = applications.ToList();
        if (rows.Count == 0)
            return null;

        // Exact system APP token wins.
        foreach (var token in Tokens(cioap, name))
        {
            // Example: token "HAND" against rows "HAND2", "HAND_1" and "HAND" gives "HAND",
            // because its variant score is 0.
            var exact = Best(rows.Where(a =>
                Eq(a.Application, token) || Eq(a.Cioap, token) || Eq(a.Name, token)));
            if (exact != null)
                return exact.Application;
        }

        // Curated turf aliases.
        foreach (var token in Tokens(cioap, name))
        {
            if (!Aliases.TryGetValue(token, out var alias))
                continue;
            // Only Application and Cioap are prefix-tested, so an alias of "ARC" also accepts a
            // row named "ARC_1".
            var match = Best(rows.Where(a =>
                Eq(a.Application, alias) || Eq(a.Cioap, alias) || Eq(a.Name, alias)
                || Starts(a.Application, alias) || Starts(a.Cioap, alias)));
            if (match != null)
                return match.Application;
        }

        // Prefix broadening.
        foreach (var token in Tokens(cioap, name))
        {
            // This is the broadest pass: a short token such as "PA" selects whichever row starting
            // with it scores best.
            var prefixed = Best(rows.Where(a =>
                Starts(a.Application, token) || Starts(a.Cioap, token) || Starts(a.Name, token)));
            if (prefixed != null)
                return prefixed.Application;
        }

        return null;
    }

    /// <summary>
    /// Practical fallback for unresolved .cio projects (general / handling turf).
    /// </summary>
    public static string? FallbackApplication(IEnumerable<ApplicationRef> applications)
    {
        var rows = applications.ToList();
        // General keys are listed before handling keys, so a list holding both yields the general
        // entry.
        foreach (var key in new[] { "GENERAL", "STANDARD", "HAND", "HANDLING" })
        {
            // FirstOrDefault keeps list order here and applies no variant preference, unlike Best.
            var hit = rows.FirstOrDefault(a =>
                Eq(a.Application, key) || Eq(a.Cioap, key) || Eq(a.Name, key));
            if (hit != null)
                return hit.Application;
        }

        // Returns null only when the list is empty.
        return rows.FirstOrDefault()?.Application;
    }

    /// <summary>
    /// User-facing .nam stem in project folders (e.g. HANDLING.NAM).
    /// </summary>
    public static string NamFileStem(string? type, string? name, string? cioap)
    {
        // The token order here is name, type, then cioap, which differs from Resolve's
        // cioap-then-name order.
        foreach (var token in Tokens(name, type, cioap))
        {
            if (NamStems.TryGetValue(token, out var stem))
                return stem;
        }

        foreach (var token in Tokens(name, type, cioap))
        {
            // CIOAP application file names are safe .NAM stems when no alias exists.
            if (IsSafeStem(token))
                return token.ToUpperInvariant();
        }

        // Reached when every token is blank, contains a non-alphanumeric character, or is "USER".
        return "APPLICATION";
    }

    public static string NamFileStem(CioProgram program)
        => NamFileStem(program.Names.Type, program.Name, program.Cioap);

    /// <summary>
    /// Rejects spaces and punctuation, so "ARC WELD" fails this test while "ARCWELD" passes.
    /// </summary>
    private static bool IsSafeStem(string token)
    {
        if (token.Length == 0 || token.Equals("USER", StringComparison.OrdinalIgnoreCase))
            return false;
        foreach (var c in token)
        {
            if (!char.IsLetterOrDigit(c))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Lazily skips null or blank values and trims the rest, so padded input still matches the
    /// dictionary keys.
    /// </summary>
    private static IEnumerable<string> Tokens(params string?[] values)
    {
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
                continue;
            yield return value.Trim();
        }
    }

    /// <summary>
    /// Sorts by variant score, then by length. Example: "HAND" (0) comes before "HAND_1" (1), which
    /// comes before "HAND2" (12). OrderBy is stable, so full ties keep list order; with no matches
    /// the result is null.
    /// </summary>
    private static ApplicationRef? Best(IEnumerable<ApplicationRef> matches) =>
        matches
            .OrderBy(a => VariantScore(a.Application))
            .ThenBy(a => a.Application.Length)
            .FirstOrDefault();

    /// <summary>Prefer plain names over _1 over numbered variants.</summary>
    private static int VariantScore(string application)
    {
        var s = application.TrimEnd();
        // "_1" is checked before the digit rule, which would otherwise score it 11 like any name
        // ending in 1.
        if (s.EndsWith("_1", StringComparison.Ordinal))
            return 1;
        // An empty or all-space name gets '\0', which is not a digit, so it scores 0.
        var last = s.Length == 0 ? '\0' : s[^1];
        // Example: "ARC3" scores 13, so every digit-ending name ranks below "_1".
        if (char.IsDigit(last))
            return 10 + (last - '0');
        return 0;
    }

    /// <summary>
    /// A blank left side never matches, so empty fields on a row cannot equal anything.
    /// </summary>
    private static bool Eq(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && left.Equals(right, StringComparison.OrdinalIgnoreCase);

    private static bool Starts(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left)
        && left.StartsWith(right, StringComparison.OrdinalIgnoreCase);
}
