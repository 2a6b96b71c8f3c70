/*
 * Checks the Concurrent I/O relay catalog and the application help topics against the catalog
 * database shipped with the build. Most checks read one shared catalog instance, and only one test
 * opens and disposes a private copy. The assertions pin exact counts, orders and strings, so edits
 * to the database or the help text show up here.
 */
using LadderEditor.Core.Help;
using LadderEditor.Core.Models;

namespace LadderEditor.Core.Tests;

public class RelayCatalogTests
{
    /// <summary>
    /// Shared across tests and never disposed here; only the instance opened in the using block is
    /// owned locally.
    /// </summary>
    private static CioRelayCatalog Catalog => CioRelayCatalog.SharedInstance;

    [Fact]
    public void CatalogIsFoundFromTheBuildOutputAndAnswers()
    {
        Assert.EndsWith(Path.Combine("data", "cio-relays.db"), CioRelayCatalog.ResolvePath());
        // A path in a fresh, empty folder must throw rather than return a catalog.
        Assert.Throws<FileNotFoundException>(() => CioRelayCatalog.Open(Path.Combine(TestFiles.NewFolder(), "none.db")));
        using (var opened = CioRelayCatalog.Open(CioRelayCatalog.ResolvePath()))
            Assert.Equal("YRC1000", opened.Family(ControllerFamily.Yrc1000).Display);

        Assert.Equal("DX200 Concurrent I/O manual (part number not recorded)", Catalog.ManualCitation(ControllerFamily.Dx200));
        var areas = Catalog.Areas(ControllerFamily.Dx100);
        Assert.Equal(9, areas.Count);
        // Record equality compares all six fields of the fifth area, in the order Areas returns
        // them.
        Assert.Equal(new CioRelayArea("4", "Specific Input", 40010, 49997, 7992, true), areas[4]);
        // The stored write flag and name of each of the nine areas must agree with what IoClass
        // derives from that area's first relay.
        Assert.Equal(areas.Select(a => IoClass.IsLadderWritable(a.First)), areas.Select(a => a.LadderWrite));
        Assert.Equal(areas.Select(a => IoClass.Name(a.First)), areas.Select(a => a.Name));
    }

    [Fact]
    public void SignalsAndFind()
    {
        Assert.Equal(["Specific outputs", "Teach mode", "Play mode"],
            Catalog.Signals(ControllerFamily.Dx200, "common-out").Select(s => s.Name));
        Assert.Equal(("Teach mode", "Play mode"), (Catalog.Find(ControllerFamily.Yrc1000, 50053)!.Name, Catalog.Find(ControllerFamily.Yrc1000, 50054)!.Name));
        // 50060 is not a single listed signal, so Find returns the entry whose range spans it;
        // distinct first and last relays format as two addresses joined by an en dash.
        var inRange = Catalog.Find(ControllerFamily.Dx100, 50060)!;
        Assert.Equal(("common-out", "#50010–#59997"), (inRange.Application, CioRelayCatalog.FormatAddress(inRange.Relay, inRange.LastRelay)));
        Assert.Equal("overview", Catalog.Find(ControllerFamily.Dx100, 70010)!.Application);
        // An address outside every entry gives null instead of throwing.
        Assert.Null(Catalog.Find(ControllerFamily.Dx100, 5));
        // Equal first and last relays give one address, zero-padded to five digits: 100 becomes
        // "#00100".
        Assert.Equal("#00100", CioRelayCatalog.FormatAddress(100, 100));
    }

    [Fact]
    public void HelpTopicsPairSectionsWithHeadings()
    {
        var topics = ApplicationCioHelp.Topics;
        Assert.Equal(10, topics.Length);
        Assert.All(topics, topic => Assert.NotEmpty(topic.Sections));

        var overview = topics[0];
        // The overview comes first and has no signal application, unlike the application topics.
        Assert.Equal(("cio-overview", null), (overview.Id, overview.SignalApplication));
        Assert.Equal(["Applications by controller", "Relay Label Files", "Specific vs external I/O", "Device blocks", "Finding a signal"],
            overview.Sections.Select(s => s.Heading));
        Assert.Empty(overview.Description);
        Assert.Null(overview.AppliesTo);
        // The family note is the manual citation, two spaces, then the table reference.
        Assert.Equal("DX100 Concurrent I/O manual (part number not recorded)  Table 2-1: see the manual", overview.FamilyNote!(ControllerFamily.Dx100));

        var paint = topics.Single(t => t.Id == "cio-paint");
        Assert.Equal(["cio-paint-np", "cio-seal", "cio-applications"], paint.Related);
        Assert.True(paint.AppliesTo!(ControllerFamily.Yrc1000));
        Assert.False(paint.AppliesTo(ControllerFamily.Dx200));
        Assert.Equal("YRC1000 Concurrent I/O manual (part number not recorded)", paint.FamilyNote!(ControllerFamily.Yrc1000));
        Assert.Single(paint.Notes);
        Assert.Contains("painting", paint.Keywords);
        // A single paragraph for "paint" produces an empty outline.
        Assert.Empty(ApplicationCioHelp.Outline("paint", ["one paragraph"]));
    }
}
