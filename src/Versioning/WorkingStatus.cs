/*
 * Describes the working folder against the last pull and builds a one-line status text from its
 * init-only values each time Summary is read.
 */
namespace LadderEditor.Core.Versioning;

/// <summary>
/// What the working folder currently is, relative to LastPull. Drives the
/// "Working matches last pull (HSES 14:32)" indicator.
/// </summary>
public sealed class WorkingStatus
{
    public bool MatchesLastPull { get; init; }
    public DateTimeOffset? LastPullAt { get; init; }
    public string? LastPullVia { get; init; }
    public string? LastHost { get; init; }
    public IReadOnlyList<CellFileKind> DifferingKinds { get; init; } = Array.Empty<CellFileKind>();

    public string Summary
    {
        get
        {
            if (LastPullAt is null)
            {
                return "No last pull";
            }
            // Any casing of hses or usb maps to a fixed label; any other value is upper-cased, and
            // a null LastPullVia shows as pull.
            var via = LastPullVia?.Equals("hses", StringComparison.OrdinalIgnoreCase) == true ? "HSES"
                : LastPullVia?.Equals("usb", StringComparison.OrdinalIgnoreCase) == true ? "USB"
                : LastPullVia?.ToUpperInvariant() ?? "pull";
            // Converted to local time and shown as 24-hour hours and minutes, for example 14:32.
            var time = LastPullAt.Value.ToLocalTime().ToString("HH:mm");
            if (MatchesLastPull)
            {
                return $"Working matches last pull ({via} {time})";
            }
            // An empty DifferingKinds leaves just the bare sentence, while Nam and Ioname together
            // give the suffix (NAM, IONAME).
            var diff = DifferingKinds.Count == 0
                ? string.Empty
                : " (" + string.Join(", ", DifferingKinds.Select(DisplayKind)) + ")";
            return $"Working differs from last pull{diff}";
        }
    }

    /// <summary>
    /// Every kind other than Nam or Ioname is shown as CIO.
    /// </summary>
    private static string DisplayKind(CellFileKind kind) => kind switch
    {
        CellFileKind.Nam => "NAM",
        CellFileKind.Ioname => "IONAME",
        _ => "CIO",
    };
}
