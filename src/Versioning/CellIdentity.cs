/*
 * Records describing a cell and a display summary of it, plus static helpers that trim and compare
 * cell keys so that spacing and letter case do not matter.
 */
namespace LadderEditor.Core.Versioning;

public sealed record CellRecord(
    int Id,
    string CellKey,
    string Name,
    string Controller,
    string Serial,
    string LastHost,
    string WorkingDir,
    int? LastPullId,
    string LastPullVia,
    int? LastSaveId,
    int? LastExportId,
    DateTimeOffset? LastOpenedAt = null);

public sealed record CellSummary(CellRecord Cell, DateTimeOffset? LastPullAt, bool Dirty)
{
    public int Id => Cell.Id;
    /// <summary>
    /// A null, empty or whitespace Name falls back to CellKey.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Cell.Name) ? Cell.CellKey : Cell.Name;
    public string Controller => Cell.Controller;
    public string DirtyLabel => Dirty ? "dirty" : "";
    public string Detail
    {
        get
        {
            var parts = new List<string> { Controller };
            if (!string.IsNullOrWhiteSpace(Cell.LastHost)) parts.Add(Cell.LastHost);
            // Detail joins the controller, the host unless blank, and the local open time, e.g.
            // "PLC · host1 · opened 14:05".
            if (Cell.LastOpenedAt is { } d) parts.Add($"opened {d.ToLocalTime():HH:mm}");
            return string.Join(" · ", parts);
        }
    }
}

public static class CellIdentity
{
    public static string NormalizeKey(string? key) => (key ?? "").Trim();
    public static bool IsValidKey(string? key) => NormalizeKey(key).Length > 0;
    /// <summary>
    /// Null counts as empty, so null equals "  ", and " A1 " equals "a1".
    /// </summary>
    public static bool KeysEqual(string? left, string? right) => string.Equals(NormalizeKey(left),
        NormalizeKey(right), StringComparison.OrdinalIgnoreCase);
}
