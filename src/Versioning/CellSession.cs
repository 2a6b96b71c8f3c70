/*
 * Tracks which cell is currently open on top of a CellWorkspace and builds a status line for it.
 * It also offers static helpers for naming a cell from a program, detecting removable drives and
 * parsing host strings. Open and CreateEmpty mark the cell as opened in the workspace and then
 * re-read it, so Current reflects the updated record; Refresh repeats that re-read on demand.
 * Disposing the session disposes the workspace it was given.
 */
using System.IO;
using LadderEditor.Core.Hses;
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Versioning;

public sealed class CellSession : IDisposable
{
    public CellSession(CellWorkspace workspace)
    {
        Workspace = workspace;
    }

    public CellWorkspace Workspace { get; }

    public CellRecord? Current { get; private set; }

    public CellRecord Open(int cellId)
    {
        var cell = Workspace.GetCell(cellId) ?? throw new InvalidOperationException($"Unknown cell {cellId}");
        // Current is assigned before TouchOpened, so it already points at this cell even if that
        // call throws.
        Current = cell;
        Workspace.TouchOpened(cell.Id);
        // If the re-read returns null, the record fetched before the touch is kept.
        Current = Workspace.GetCell(cell.Id) ?? cell;
        return Current;
    }

    public CellRecord CreateEmpty(string displayName, ControllerFamily family, string? lastHost = null)
    {
        Current = Workspace.CreateNamedCell(displayName, family, lastHost);
        Workspace.TouchOpened(Current.Id);
        Current = Workspace.GetCell(Current.Id) ?? Current;
        return Current;
    }

    public void Attach(CellRecord cell) => Current = cell;

    public void Clear() => Current = null;

    public void Refresh()
    {
        if (Current is not null)
        {
            Current = Workspace.GetCell(Current.Id) ?? Current;
        }
    }

    public string StatusLine(string? monitorText = null)
    {
        if (Current is null)
        {
            return string.IsNullOrWhiteSpace(monitorText)
                ? "No cell — File → Open cell…"
                : $"No cell — {monitorText}";
        }

        // Each call re-reads the cell from the workspace instead of trusting Current. The output
        // reads "Name · Controller · host · summary · monitor", and host and monitor are omitted
        // when blank.
        var cell = Workspace.GetCell(Current.Id) ?? Current;
        var working = Workspace.WorkingVsLastPull(cell.Id);
        var parts = $"{cell.Name} · {cell.Controller}";
        if (!string.IsNullOrWhiteSpace(cell.LastHost))
        {
            parts += $" · {cell.LastHost}";
        }
        parts += $" · {working.Summary}";

        if (!string.IsNullOrWhiteSpace(monitorText))
        {
            parts += $" · {monitorText}";
        }

        return parts;
    }

    public static string CellName(CioProgram program)
    {
        // "USER" is treated as a placeholder in either field, ignoring case. For example, Name
        // "USER" with Cioap " LINE3 " gives "LINE3".
        if (!string.IsNullOrWhiteSpace(program.Name) && !program.Name.Equals("USER", StringComparison.OrdinalIgnoreCase))
        {
            return program.Name.Trim();
        }

        if (!string.IsNullOrWhiteSpace(program.Cioap) && !program.Cioap.Equals("USER", StringComparison.OrdinalIgnoreCase))
        {
            return program.Cioap.Trim();
        }

        return "Untitled";
    }

    // True when the path sits on removable media (USB stick). Pure heuristic.
    public static bool IsRemovablePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrWhiteSpace(root))
            {
                return false;
            }

            var drive = new DriveInfo(root);
            return drive.DriveType == DriveType.Removable;
        }
        catch
        {
            // Any exception, for example a root that DriveInfo rejects, counts as not removable.
            return false;
        }
    }

    // "host" or "host:port" — port parsed only when present and numeric so a
    // bare hostname with a colon-free shape still resolves to the default port.
    public static bool TryParseHost(string? value, out string host, out int port)
    {
        host = "";
        port = HsesFileProtocol.DefaultControlPort;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        // The split is made at the last colon. "plc1:10040" gives host plc1 and port 10040, while
        // "plc1:abc" or an out-of-range port keeps the whole string as the host with the default
        // port.
        var colon = trimmed.LastIndexOf(':');
        if (colon > 0 && colon < trimmed.Length - 1
            && int.TryParse(trimmed[(colon + 1)..], out var p)
            && p is > 0 and <= 65535)
        {
            host = trimmed[..colon];
            port = p;
            return host.Length > 0;
        }

        host = trimmed;
        return host.Length > 0;
    }

    /// <summary>
    /// The session owns the workspace passed to its constructor and disposes it here.
    /// </summary>
    public void Dispose() => Workspace.Dispose();
}
