using System.Text;
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Parsing;

/// <summary>
/// Parses io_name.dat / ioex_name.dat files.
/// </summary>
public static class IoNameDatParser
{
    /// <summary>Offset from a GP relay to its external-I/O mirror relay.</summary>
    public const int UserExternalOffset = IoNameDatDocument.UserExternalOffset;

    public static NameTable ParseFile(string path) => ParseDocumentFile(path).ToNameTable(true);
    public static NameTable Parse(string text, string? sourceName = null, Encoding? encoding = null) =>
        ParseDocument(text, sourceName, encoding).ToNameTable(true);

    public static IoNameDatDocument ParseDocumentFile(string path)
    {
        var text = TextEncoding.ReadAllText(path, out var enc);
        var doc = ParseDocument(text, Path.GetFileName(path), enc);
        doc.SourcePath = path;
        return doc;
    }

    public static IoNameDatDocument ParseDocument(string text, string? sourceName = null, Encoding? encoding = null)
    {
        // A source name starting with "EX" or "IOEX" (ioex_name.dat) picks the extended header; a
        // header line in the text still overrides this.
        var doc = new IoNameDatDocument { SourceEncoding = encoding, Header = sourceName != null && (sourceName.StartsWith("EX", StringComparison.OrdinalIgnoreCase) || sourceName.StartsWith("IOEX", StringComparison.OrdinalIgnoreCase)) ? "/EXIONAME" : "/IONAME" };
        IoNameDatSection? section = null;

        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Names are trimmed and blank lines skipped, so blank rows are not kept in the table.
            var line = raw.Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith("//", StringComparison.Ordinal))
            {
                // An unknown // header sets the section to null, so its lines are ignored until a
                // known header appears.
                section = line[2..].Trim().ToUpperInvariant() switch
                {
                    "IN" => IoNameDatSection.In,
                    "OUT" => IoNameDatSection.Out,
                    "EXIN" => IoNameDatSection.ExIn,
                    "EXOUT" => IoNameDatSection.ExOut,
                    _ => null
                };
                continue;
            }
            // After the // check, so section headers never get taken as the document header.
            if (line.StartsWith('/'))
            {
                doc.Header = line.Trim();
                continue;
            }

            if (section == null) continue;

            var tokens = line.Split(',');
            // NamesPerLine keeps the widest row seen; empty tokens still count as names, which
            // keeps the positions in place.
            if (tokens.Length > doc.NamesPerLine) doc.NamesPerLine = tokens.Length;
            foreach (var tok in tokens)
                doc.NamesOf(section.Value).Add(tok.Trim());
        }

        // With no name lines at all, NamesPerLine falls back to the default.
        if (doc.NamesPerLine < 1) doc.NamesPerLine = IoNameDatDocument.DefaultNamesPerLine;
        return doc;
    }
}
