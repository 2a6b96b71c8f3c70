using System.Text;

namespace LadderEditor.Core.Models;

/// <summary>A CIO ladder program (CIOPRG.LST / .cio): header, system and user rungs, alarm and message blocks.</summary>
public sealed class CioProgram
{
    public string Marker { get; set; } = "";
    public string Name { get; set; } = "";
    public string Attr { get; set; } = "";
    public string Cioap { get; set; } = "";

    /// <summary>The //$M rows; the parser fills these rows in place.</summary>
    public int[][] MemoryMap { get; } = [[1900, 0, 40]];

    public int Key { get; set; }
    public List<Rung> SystemRungs { get; } = [];
    public List<Rung> UserRungs { get; } = [];
    public IEnumerable<Rung> AllRungs => SystemRungs.Concat(UserRungs);
    public List<string> Alarm1 { get; } = [];
    public List<string> Alarm2 { get; } = [];
    public List<string> Message1 { get; } = [];
    public List<string> Message2 { get; } = [];
    public string? SourcePath { get; set; }
    public string? NameSourcePath { get; set; }
    public Encoding? SourceEncoding { get; set; }
    public NameTable Names { get; set; } = new();

    public List<Rung> RungsOf(LadderPart part) => part == LadderPart.System ? SystemRungs : UserRungs;

    /// <summary>Sets each rung's part and its 0-based index within that part.</summary>
    public void Reindex()
    {
        foreach (var part in new[] { LadderPart.System, LadderPart.User })
        {
            var rungs = RungsOf(part);
            for (var i = 0; i < rungs.Count; i++)
            {
                rungs[i].Part = part;
                rungs[i].Index = i;
            }
        }
    }
}
