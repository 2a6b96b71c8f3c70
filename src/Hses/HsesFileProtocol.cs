/*
 * Builds HSES file-service request datagrams and decodes their replies as plain byte arrays, with
 * helpers for robot file names, upload extension checks, file listings and size text. BuildRequest
 * writes a 32-byte little-endian header and then the payload. TryParseResponse checks the reply's
 * length and signature, copies the payload and fills an HsesFileResponse, whose Ok combines
 * transport success, a zero status and no error text. ParseFileList turns a text listing payload
 * into de-duplicated, name-sorted HsesFileEntry rows, using FileType for each name. The static
 * class keeps no state between calls.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace LadderEditor.Core.Hses;

/// <summary>
/// Packet construction and response parsing for the HSES YERC file service on
/// UDP port 10041. These are pure byte operations: every caller supplies the
/// socket and receives the raw reply.
/// </summary>
public static class HsesFileProtocol
{
    public const int HeaderSize = 32;
    public const int DefaultControlPort = 10040;
    public const int DefaultFilePort = 10041;
    public const int DefaultFileTimeoutMs = 1800;
    public const int FinalAckTimeoutMs = 250;
    public const int MaxFileListChunks = 128;
    public const int MaxDownloadBlocks = 20000;
    public const int DefaultUploadChunkBytes = 1024;
    public const int ReceiveBufferSize = 4096;

    /// <summary>CIOPRG.LST is the CIO ladder program; IONAME.DAT carries its I/O names.</summary>
    public static readonly string[] LadderFileNames = ["CIOPRG.LST", "IONAME.DAT"];

    /// <summary>Extensions the guided upload wizard offers by default.</summary>
    public static readonly string[] DefaultUploadExtensions = ["JBI", "DAT", "CND", "PRM", "SYS", "LST"];

    public const ushort FileControl = 0x0000;
    public const byte FileDelete = 9;
    public const byte FileLoad = 21;
    public const byte FileSave = 22;
    public const byte FileList = 50;
    public const byte FileDivision = 0x02;
    /// <summary>
    /// The top bit of the 32-bit block number marks the final chunk; IsLastChunk tests only that
    /// bit, so 0x8000_0003 counts as last and 0x0000_0003 does not.
    /// </summary>
    public const uint LastChunkFlag = 0x8000_0000U;

    public static bool IsLastChunk(uint blockNo) => (blockNo & LastChunkFlag) != 0;

    /// <summary>
    /// The File Services object lives on TCP/UDP 10041. An explicit file port wins;
    /// otherwise the control port is used, and the default control port 10040
    /// falls back to 10041.
    /// </summary>
    public static int ResolveFilePort(int controlPort, int filePort)
    {
        // An out-of-range file port such as 0 or 70000 is ignored; then control port 10040 gives
        // 10041, while control port 5000 gives 5000.
        if (filePort is > 0 and <= 65535) return filePort;
        return controlPort != DefaultControlPort ? controlPort : DefaultFilePort;
    }

    public static bool IsAllowedUploadExtension(string extension, IReadOnlyList<string>? allowed = null)
    {
        // A null extension counts as empty, and ".jbi" becomes "jbi", which matches "JBI" because
        // the comparison ignores case.
        var ext = (extension ?? "").Trim().TrimStart('.');
        if (ext.Length == 0) return false;
        // A null or empty allowed list falls back to DefaultUploadExtensions.
        var permitted = allowed is { Count: > 0 } ? allowed : DefaultUploadExtensions;
        return permitted.Any(item => item.Equals(ext, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trim removes only leading and trailing whitespace, but the CR, LF, tab and NUL replacements
    /// apply anywhere in the name.
    /// </summary>
    public static string NormalizeRobotFileName(string name) =>
        name.Trim().Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace("\0", "");

    /// <summary>
    /// Encoding.ASCII writes '?' for any character outside ASCII, so the byte count always equals
    /// the normalized name's length.
    /// </summary>
    public static byte[] NameBytes(string name) =>
        Encoding.ASCII.GetBytes(NormalizeRobotFileName(name));

    public static byte[] BuildRequest(
        ushort command,
        ushort instance,
        byte attribute,
        byte service,
        ReadOnlySpan<byte> payload,
        byte requestId,
        uint blockNo,
        byte ack,
        byte processingDivision)
    {
        // The 16-bit size fields are little-endian, and the payload length is cast to ushort, so
        // it only fits payloads under 65536 bytes.
        var frame = new byte[HeaderSize + payload.Length];
        frame[0] = (byte)'Y'; frame[1] = (byte)'E'; frame[2] = (byte)'R'; frame[3] = (byte)'C';
        WriteU16(frame, 4, HeaderSize);
        WriteU16(frame, 6, (ushort)payload.Length);
        frame[8] = 0x03;
        frame[9] = processingDivision;
        frame[10] = ack;
        frame[11] = requestId;
        WriteU32(frame, 12, blockNo);
        // Bytes 16 to 23 are filled with the ASCII digit '9'.
        for (var i = 16; i < 24; i++) frame[i] = (byte)'9';
        WriteU16(frame, 24, command);
        WriteU16(frame, 26, instance);
        frame[28] = attribute;
        frame[29] = service;
        if (payload.Length > 0) payload.CopyTo(frame.AsSpan(HeaderSize));
        return frame;
    }

    public static bool TryParseResponse(ReadOnlySpan<byte> rx, out HsesFileResponse response)
    {
        response = new HsesFileResponse();
        // A failed parse still returns a non-null response, with TransportOk false and Error set.
        if (rx.Length < HeaderSize) { response.Error = "Received packet is too short."; return false; }
        if (rx[0] != 'Y' || rx[1] != 'E' || rx[2] != 'R' || rx[3] != 'C')
        {
            response.Error = "Received packet does not have YERC signature.";
            return false;
        }
        // The declared length in bytes 6 and 7 is clamped to what arrived: if it says 100 but only
        // 40 bytes follow the header, the payload is 40 bytes.
        var payloadLen = Math.Min(rx[6] | (rx[7] << 8), rx.Length - HeaderSize);
        var payload = payloadLen > 0 ? rx.Slice(HeaderSize, payloadLen).ToArray() : [];
        response = new HsesFileResponse
        {
            TransportOk = true,
            BlockNo = ReadU32(rx, 12),
            RequestId = rx[11],
            Service = rx[24],
            Status = rx[25],
            AddedStatusSize = rx[26],
            AddedStatus = (ushort)(rx[28] | (rx[29] << 8)),
            Payload = payload,
        };
        // A nonzero status keeps TransportOk true but sets Error, so Ok is false while callers can
        // still tell a device error from a bad packet.
        if (response.Status != 0)
            response.Error = $"HSES status 0x{response.Status:X2} added 0x{response.AddedStatus:X4}";
        return response.Ok;
    }

    public static List<HsesFileEntry> ParseFileList(ReadOnlySpan<byte> payload)
    {
        var entries = new List<HsesFileEntry>();
        if (payload.IsEmpty) return entries;
        // Latin1 maps every byte to exactly one character, so no byte fails to decode.
        var text = Encoding.Latin1.GetString(payload);
        // Replace NULs too: file lists may arrive as NUL-terminated names.
        foreach (var raw in text.Replace('\0', '\n')
                     .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var row = raw.Trim();
            if (row.Length == 0 || row.StartsWith('#')) continue;
            var name = row;
            long size = -1;
            // Null separators split on any whitespace.
            var parts = row.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // A trailing number is taken as the size: "JOB1.JBI 2048" gives the name "JOB1.JBI"
            // with size 2048, while a row with no number keeps size -1.
            if (parts.Length >= 2 && long.TryParse(parts[^1], out var parsedSize))
            {
                size = parsedSize;
                var idx = row.LastIndexOf(parts[^1], StringComparison.Ordinal);
                name = idx >= 0 ? row[..idx].Trim() : row;
            }
            // A row that is only a number, such as "123", stays a name, since it has fewer than
            // two parts.
            if (name.Length == 0) continue;
            entries.Add(new HsesFileEntry(name, FileType(name), size));
        }
        // Names that differ only in case collapse to their first occurrence, and the result is
        // sorted ignoring case.
        return entries.GroupBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string FileType(string fileName)
    {
        // "JOB.jbi" gives "JBI" and "README" gives "(none)".
        var ext = Path.GetExtension(fileName).Trim().TrimStart('.');
        return ext.Length == 0 ? "(none)" : ext.ToUpperInvariant();
    }

    public static string FormatSize(long bytes)
    {
        // A negative size, such as the -1 used for an unknown size, shows as "-"; 1536 shows as
        // "1.5 KB", with the decimal separator of the current culture.
        if (bytes < 0) return "-";
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
        return (bytes / (1024.0 * 1024.0)).ToString("0.0") + " MB";
    }

    public static bool IsLadderFile(string fileName)
    {
        // The directory part is dropped first, so a full path ending in cioprg.lst still matches.
        var name = Path.GetFileName(fileName);
        return LadderFileNames.Any(target => target.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The helpers write and read the least significant byte first.
    /// </summary>
    private static void WriteU16(byte[] buf, int idx, ushort v) { buf[idx] = (byte)(v & 0xFF); buf[idx + 1] = (byte)((v >> 8) & 0xFF); }
    private static void WriteU32(byte[] buf, int idx, uint v) { buf[idx] = (byte)(v & 0xFF); buf[idx + 1] = (byte)((v >> 8) & 0xFF); buf[idx + 2] = (byte)((v >> 16) & 0xFF); buf[idx + 3] = (byte)((v >> 24) & 0xFF); }
    private static uint ReadU32(ReadOnlySpan<byte> buf, int idx) => (uint)(buf[idx] | (buf[idx + 1] << 8) | (buf[idx + 2] << 16) | (buf[idx + 3] << 24));
}

/// <summary>One decoded reply datagram from the file service.</summary>
public sealed class HsesFileResponse
{
    public bool TransportOk { get; set; }
    public uint BlockNo { get; set; }
    public byte RequestId { get; set; }
    public byte Service { get; set; }
    public byte Status { get; set; }
    public byte AddedStatusSize { get; set; }
    public ushort AddedStatus { get; set; }
    public byte[] Payload { get; set; } = [];
    public string? Error { get; set; }
    /// <summary>
    /// A parsed reply can carry Error text while TransportOk is true, so all three conditions are
    /// needed.
    /// </summary>
    public bool Ok => TransportOk && Status == 0 && Error == null;
}

public sealed record HsesFileEntry(string Name, string Type, long SizeBytes);
