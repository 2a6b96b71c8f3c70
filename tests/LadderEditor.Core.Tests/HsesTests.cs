/*
 * Tests for the HSES helpers. They cover building request frames, parsing and refusing replies,
 * reading a file list, choosing ports and allowed extensions, formatting sizes, and splitting CIO
 * relays and reading status bytes. Replies are made offline by building a request and overwriting
 * the reply fields, so no socket is used.
 */
using System.Text;
using LadderEditor.Core.Hses;

namespace LadderEditor.Core.Tests;

public class HsesTests
{
    private static byte[] Reply(byte status, ushort addedStatus, byte[] payload)
    {
        // BuildRequest supplies the 32-byte header with the YERC signature. The block number
        // 0x8000_0002 has its high bit set, which the parse test reads as the last chunk.
        var frame = HsesFileProtocol.BuildRequest(0, 0, 0, 0, payload, requestId: 7, blockNo: 0x8000_0002, ack: 1, processingDivision: 2);
        // In the reply, byte 24 holds the service and byte 25 the status. Bytes 28 and 29 hold the
        // added status, low byte first.
        frame[24] = HsesFileProtocol.FileList;
        frame[25] = status;
        frame[28] = (byte)addedStatus;
        frame[29] = (byte)(addedStatus >> 8);
        return frame;
    }

    [Fact]
    public void RequestCarriesTheHeaderFieldsAndPayload()
    {
        var frame = HsesFileProtocol.BuildRequest(0x1234, 0x0102, 3, HsesFileProtocol.FileLoad, HsesFileProtocol.NameBytes(" JOB1.JBI\r\n"),
            requestId: 9, blockNo: 0x8000_0001, ack: 0, processingDivision: HsesFileProtocol.FileDivision);
        // The 32-byte header plus the 8 name bytes gives 40. NameBytes dropped the leading space
        // and the trailing CR LF.
        Assert.Equal(40, frame.Length);
        Assert.Equal("YERC", Encoding.ASCII.GetString(frame, 0, 4));
        // The header and payload lengths lead, little-endian. The block number 0x8000_0001 appears
        // as 1, 0, 0, 0x80.
        Assert.Equal(new byte[] { 32, 0, 8, 0, 3, 2, 0, 9, 1, 0, 0, 0x80 }, frame[4..16]);
        Assert.Equal("99999999", Encoding.ASCII.GetString(frame, 16, 8));
        // 0x1234 and 0x0102 are stored low byte first, followed by 3 and 21.
        Assert.Equal(new byte[] { 0x34, 0x12, 0x02, 0x01, 3, 21 }, frame[24..30]);
        Assert.Equal("JOB1.JBI", Encoding.ASCII.GetString(frame, 32, 8));
    }

    [Fact]
    public void ResponseIsParsedOrRefused()
    {
        Assert.True(HsesFileProtocol.TryParseResponse(Reply(0, 0, [1, 2, 3]), out var ok));
        Assert.Equal((0x8000_0002u, (byte)7, HsesFileProtocol.FileList), (ok.BlockNo, ok.RequestId, ok.Service));
        Assert.Equal(new byte[] { 1, 2, 3 }, ok.Payload);
        // Only the high bit of the block number marks the last chunk, so a plain 2 is not last.
        Assert.True(HsesFileProtocol.IsLastChunk(ok.BlockNo));
        Assert.False(HsesFileProtocol.IsLastChunk(2));

        // 31 bytes is shorter than the header and fails first. 32 zero bytes pass the length check
        // but fail on the signature.
        Assert.False(HsesFileProtocol.TryParseResponse(new byte[31], out var shortReply));
        Assert.Equal("Received packet is too short.", shortReply.Error);
        Assert.False(HsesFileProtocol.TryParseResponse(new byte[32], out var unsigned));
        Assert.Equal("Received packet does not have YERC signature.", unsigned.Error);
        // A non-zero status fails the parse but keeps TransportOk true. An intact reply that
        // reports an error stays distinct from a broken packet.
        Assert.False(HsesFileProtocol.TryParseResponse(Reply(0x1F, 0xE2A7, []), out var failed));
        Assert.Equal("HSES status 0x1F added 0xE2A7", failed.Error);
        Assert.True(failed.TransportOk);
    }

    [Fact]
    public void FileListIsNamesWithSizesSortedOnce()
    {
        // Entries can be separated by NUL, CR LF or LF. A number after a name becomes its size.
        // Names that differ only in case collapse into the first one, lines starting with # are
        // dropped, and the result is sorted by name. A name with no extension gets "(none)", and
        // an unknown size is -1.
        var payload = Encoding.Latin1.GetBytes("JOB1.JBI 2048\0job1.jbi\0ABC.DAT\0# heading\r\nCIOPRG.LST\r\n12345\n");
        var entries = HsesFileProtocol.ParseFileList(payload);
        Assert.Equal(["12345 (none) -1", "ABC.DAT DAT -1", "CIOPRG.LST LST -1", "JOB1.JBI JBI 2048"],
            entries.Select(e => $"{e.Name} {e.Type} {e.SizeBytes}"));
        Assert.Empty(HsesFileProtocol.ParseFileList([]));
    }

    [Fact]
    public void FileServiceHelpers()
    {
        // A port of 0 means the base port plus one, so 10040 becomes 10041. A negative port keeps
        // the base port, and a positive one is used as given.
        Assert.Equal(10041, HsesFileProtocol.ResolveFilePort(10040, 0));
        Assert.Equal(12000, HsesFileProtocol.ResolveFilePort(12000, -1));
        Assert.Equal(5000, HsesFileProtocol.ResolveFilePort(10040, 5000));
        // The extension check ignores a leading dot and case. ".." and an extension missing from
        // the given list are refused.
        Assert.True(HsesFileProtocol.IsAllowedUploadExtension(".jbi"));
        Assert.False(HsesFileProtocol.IsAllowedUploadExtension("..", ["JBI"]));
        Assert.False(HsesFileProtocol.IsAllowedUploadExtension("LST", ["JBI"]));
        // -1 prints as "-", and anything below 1024 prints as bytes. Larger sizes get one decimal:
        // 1536 / 1024 = 1.5 KB.
        Assert.Equal(["-", "512 B", "1.5 KB", "2.0 MB"],
            new long[] { -1, 512, 1536, 2 * 1024 * 1024 }.Select(HsesFileProtocol.FormatSize));
        // Only the file name counts, case-insensitively, so a directory in front of CIOPRG.LST
        // does not matter.
        Assert.True(HsesFileProtocol.IsLadderFile("/backup/cioprg.lst"));
        Assert.False(HsesFileProtocol.IsLadderFile("JOB1.JBI"));
    }

    [Fact]
    public void RelaysSplitIntoInstanceAndBit()
    {
        // The last digit is the bit and the rest is the instance, so 50054 gives 5005 and 4.
        Assert.True(HsesIo.TrySplit(50054, out var instance, out var bit, out var error));
        Assert.Equal((5005, 4, null), (instance, bit, error));
        Assert.False(HsesIo.TrySplit(5, out _, out _, out error));
        Assert.Equal("#5 is outside the CIO range (#00010–#99999).", error);
        // Relay numbers below 10 are outside the range, and a last digit of 8 or 9 is not a bit.
        Assert.False(HsesIo.TrySplit(10018, out _, out _, out error));
        Assert.Equal("#10018 is not a CIO bit (last digit must be 0–7).", error);
        Assert.True(HsesIo.IsOn(0b0001_0000, 4));
        Assert.Equal(0b0001_0001, HsesIo.WithBit(0b0001_0000, 0, true));
        Assert.Equal(0, HsesIo.WithBit(0b0001_0000, 4, false));
    }

    [Theory]
    [InlineData(0b0110_1000, 0b0100_0000, "PLAY", "PLAY · Servo ON · Running")]
    [InlineData(0b1010_0000, 0b0001_0100, "TEACH", "TEACH · Servo OFF · HOLD · ALARM · Remote")]
    [InlineData(0b1000_0000, 0b0010_0000, "REMOTE", "REMOTE · Servo OFF · ERROR")]
    public void StatusReadsModeAndSummary(byte data1, byte data2, string mode, string summary)
    {
        // data1 is byte 0 and data2 is byte 4 of the 8-byte status. Seven bytes fail, and Mode is
        // then a dash.
        Assert.True(HsesStatus.TryParse(new byte[] { data1, 0, 0, 0, data2, 0, 0, 0 }, out var status));
        Assert.Equal((mode, summary), (status.Mode, status.Summary()));
        Assert.False(HsesStatus.TryParse(new byte[7], out status));
        Assert.Equal("—", status.Mode);
    }
}
