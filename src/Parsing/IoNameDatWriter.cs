/*
 * Turns an IoNameDatDocument back into text: the header, then IN and OUT, and EXIN and EXOUT only
 * for the ex file. Every line ends in CRLF.
 */
using System.Text;
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Parsing;

/// <summary>Writes io_name.dat / ioex_name.dat, the inverse of <see cref="IoNameDatParser.ParseDocument"/>.</summary>
public static class IoNameDatWriter
{
    public static string Write(IoNameDatDocument document)
    {
        var sb = new StringBuilder();
        sb.Append(document.Header).Append("\r\n");
        WriteSection(sb, "//IN", document.In, document.NamesPerLine);
        WriteSection(sb, "//OUT", document.Out, document.NamesPerLine);
        if (document.IsExFile)
        {
            WriteSection(sb, "//EXIN", document.ExIn, document.NamesPerLine);
            WriteSection(sb, "//EXOUT", document.ExOut, document.NamesPerLine);
        }

        return sb.ToString();
    }

    private static void WriteSection(StringBuilder sb, string header, List<string> names, int namesPerLine)
    {
        sb.Append(header).Append("\r\n");
        // Names are comma-joined in rows of NamesPerLine. A value of 0 or less is raised to 1 so
        // that Chunk accepts it. For example, 5 names at 2 per line give rows of 2, 2 and 1.
        foreach (var row in names.Chunk(Math.Max(namesPerLine, 1)))
            sb.Append(string.Join(",", row)).Append("\r\n");
    }
}
