using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;

namespace LadderEditor.Core.Tests;

public class CioProgramTests
{
    [Fact]
    public void ParsedTextWritesBackTheSame()
    {
        var program = CioParser.Parse(TestFiles.SampleText);
        var written = CioWriter.Write(program);
        var again = CioParser.Parse(written);

        Assert.Equal("/CIOPRG1750VR", again.Marker);
        Assert.Equal(("HANDLING", "SAMPLE", "HANDLING"), (again.Name, again.Attr, again.Cioap));
        Assert.Equal([1900, 0, 40], again.MemoryMap[0]);
        Assert.Equal(program.AllRungs.Select(r => r.ToString()), again.AllRungs.Select(r => r.ToString()));
        Assert.Equal(["STR #40070", "OUT #50070"], again.SystemRungs[0].Instructions.Select(i => i.ToMnemonic()));
        Assert.Equal(4, again.UserRungs.Count);
        Assert.Equal("1,GRIPPER OPEN TIMEOUT", again.Alarm1[0]);
        Assert.Equal("1,CHECK AIR PRESSURE", again.Message1[0]);
        Assert.Equal(128, again.Alarm2.Count);
        Assert.Equal(written, CioWriter.Write(again));
    }
}
