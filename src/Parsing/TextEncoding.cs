using System.Text;

namespace LadderEditor.Core.Parsing;

/// <summary>
/// Reads and writes controller text files, which are UTF-8 or, from Japanese controllers and
/// _jp templates, Shift_JIS.
/// </summary>
public static class TextEncoding
{
    private static readonly UTF8Encoding Utf8 = new(false);
    private static readonly UTF8Encoding Utf8Bom = new(true);
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    static TextEncoding() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static Encoding ShiftJis => Encoding.GetEncoding("shift_jis");

    public static string ReadAllText(string path, out Encoding encoding) => Decode(File.ReadAllBytes(path), out encoding);

    public static string Decode(byte[] bytes) => Decode(bytes, out _);

    /// <summary>UTF-8 when the bytes are valid UTF-8 (with or without a BOM), else Shift_JIS.</summary>
    public static string Decode(byte[] bytes, out Encoding encoding)
    {
        var bom = bytes.AsSpan().StartsWith(Utf8Bom.Preamble);
        try
        {
            var text = StrictUtf8.GetString(bytes, bom ? 3 : 0, bytes.Length - (bom ? 3 : 0));
            encoding = bom ? Utf8Bom : Utf8;
            return text;
        }
        catch (DecoderFallbackException)
        {
            encoding = ShiftJis;
            return encoding.GetString(bytes);
        }
    }

    /// <summary>The text's bytes, after the encoding's preamble (a UTF-8 BOM read from the source); null writes UTF-8.</summary>
    public static byte[] GetBytes(string text, Encoding? encoding)
    {
        var target = encoding ?? Utf8;
        return [.. target.GetPreamble(), .. target.GetBytes(text)];
    }

    public static void WriteAllText(string path, string text, Encoding encoding) => File.WriteAllBytes(path, GetBytes(text, encoding));

    /// <summary>The source encoding when it can hold the text, else UTF-8.</summary>
    public static Encoding ForSaving(Encoding? source, string text) =>
        source is not null && source.GetString(source.GetBytes(text)) == text ? source : Utf8;
}
