/*
 * Checks the template pipeline: paired Cio_/Nam_ .tl files in a controller's template folder are
 * discovered, imported into a per-family .ledb library under a data folder, listed and loaded
 * back, and application names are matched against ApplicationRef rows. Tests that touch the
 * template folder or the default data root first create a TestFiles.Machine, which swaps
 * environment variables until it is disposed. Because the assembly turns off test parallelization,
 * those swaps cannot leak into other tests.
 */
using LadderEditor.Core.Config;
using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;
using LadderEditor.Core.Templates;

namespace LadderEditor.Core.Tests;

public class TemplateTests
{
    /// <summary>
    /// Substituted for alarm 1 in the jp CIO and written as Shift_JIS, so the alarm assertion after
    /// loading shows the encoding was decoded.
    /// </summary>
    private const string JapaneseAlarm = "1,グリッパ開タイムアウト";

    /// <summary>
    /// The DX200 template folder: Handling (us and a Shift_JIS jp pair), General, Seal (register
    /// names only), Arc without its NAM, and Broken, whose CIO does not parse.
    /// </summary>
    private static string MakeTemplates()
    {
        var folder = ControllerProfile.Dx200.TemplateFolder;
        Directory.CreateDirectory(folder);
        var sample = TestFiles.SampleText;
        TestFiles.Write(folder, "Cio_Handling_us.tl", sample);
        TestFiles.Write(folder, "Nam_Handling_us.tl", "//TYPE HANDLING\r\n#00010,START,Start button\r\n");
        TestFiles.Write(folder, "Cio_Handling_jp.tl", sample.Replace("1,GRIPPER OPEN TIMEOUT", JapaneseAlarm), TextEncoding.ShiftJis);
        TestFiles.Write(folder, "Nam_Handling_jp.tl", "//TYPE HANDLING\r\n#00010,起動,\r\n", TextEncoding.ShiftJis);
        // General's CIOAP line is left empty, and its NAM names relay 11, which the fallback
        // assertion later reads.
        TestFiles.Write(folder, "Cio_General_us.tl", sample.Replace("//NAME HANDLING", "//NAME GENERAL").Replace("//CIOAP HANDLING", "//CIOAP"));
        TestFiles.Write(folder, "Nam_General_us.tl", "//TYPE GENERAL\r\n#00011,GENERAL IN,\r\n");
        // Replace swaps every occurrence, so both the NAME and CIOAP lines become SEAL.
        TestFiles.Write(folder, "Cio_Seal_us.tl", sample.Replace("HANDLING", "SEAL"));
        TestFiles.Write(folder, "Nam_Seal_us.tl", "//TYPE SEAL\r\nM000,TIMER,\r\n");
        TestFiles.Write(folder, "Cio_Arc_us.tl", sample);
        TestFiles.Write(folder, "Cio_Broken_us.tl", sample.Replace("STR #00010", "STR X10"));
        TestFiles.Write(folder, "Nam_Broken_us.tl", "//TYPE BROKEN\r\n");
        return folder;
    }

    /// <summary>
    /// Joins "application:locale" pairs in the order returned, so assertions on this string also
    /// fix the ordering.
    /// </summary>
    private static string Keys(IEnumerable<LadderTemplate> templates) => string.Join(",", templates.Select(t => $"{t.Application}:{t.Locale}"));

    [Fact]
    public void ImportBuildsTheLibraryAndReportsWhatItSkipped()
    {
        using var machine = new TestFiles.Machine();
        MakeTemplates();
        var data = Path.Combine(machine.Root, "data");

        // Four templates are imported: Handling us and jp, General and Seal. Arc (no NAM) and
        // Broken (parse failure) become the only two errors.
        var result = MotomanImporter.Import(ControllerFamily.Dx200, data);
        Assert.Equal((4, Path.Combine(data, "Dx200.ledb")), (result.Templates, result.Path));
        Assert.True(File.Exists(result.Path));
        Assert.Equal(2, result.Errors.Count);
        Assert.Contains("Arc (us) is missing a NAM file.", result.Errors);
        Assert.Contains("Broken (us): Line 12: Invalid operand 'X10'", result.Errors);

        // No DX100 folder exists, so the result is zero templates and one error naming that
        // folder.
        var missing = MotomanImporter.Import(ControllerFamily.Dx100, data);
        Assert.Equal(0, missing.Templates);
        Assert.Contains(ControllerProfile.Dx100.TemplateFolder, Assert.Single(missing.Errors));

        // One result per family, in DX100, DX200, YRC1000 order.
        Assert.Equal([(ControllerFamily.Dx100, 0), (ControllerFamily.Dx200, 4), (ControllerFamily.Yrc1000, 0)],
            MotomanImporter.ImportAll(data).Select(r => (r.Family, r.Templates)));
    }

    [Fact]
    public void LibraryListsAndLoadsImportedTemplates()
    {
        using var machine = new TestFiles.Machine();
        MakeTemplates();
        var data = Path.Combine(machine.Root, "data");
        MotomanImporter.Import(ControllerFamily.Dx200, data);

        // No library file for the family gives null.
        Assert.Null(ControllerLibrary.TryOpen(ControllerFamily.Dx100, data));
        using var library = ControllerLibrary.TryOpen(ControllerFamily.Dx200, data)!;
        // Without a locale only us templates are listed; the lowercase jp and uppercase JP queries
        // below both find the same single template.
        Assert.Equal("General:us,Handling:us,Seal:us", Keys(library.ListTemplates()));
        Assert.Equal("Handling:jp", Keys(library.ListTemplates("jp")));
        Assert.Single(library.ListTemplates("JP"));
        Assert.Contains(new ApplicationRef("Handling", "Handling", "HANDLING", "HANDLING"), library.ListApplications());

        Assert.Equal(("START", "Start button"), (library.LoadNames("Handling")!.RelayDisplay(10), library.LoadNames("Handling")!.RelayComment(10)));
        Assert.Equal("起動", library.LoadNames("Handling", "jp")!.RelayDisplay(10));
        // Seal's NAM holds only a register row, and LoadNames returns null for it.
        Assert.Null(library.LoadNames("Seal"));

        var loaded = library.Load("Handling", "jp");
        var original = CioParser.Parse(TestFiles.SampleText);
        // Rung text matches the parsed sample because only the alarm text differed.
        Assert.Equal(original.AllRungs.Select(r => r.ToString()), loaded.AllRungs.Select(r => r.ToString()));
        Assert.Equal(JapaneseAlarm, loaded.Alarm1[0]);
        var error = Assert.Throws<FileNotFoundException>(() => library.Load("Nope"));
        // The message for an unknown application names the controller family.
        Assert.Contains("DX200", error.Message);

        Assert.Equal("Handling", library.LoadNamesFor(original)!.Value.Application);
        // With NAME and CIOAP cleared, the program is matched to General, whose NAM supplies relay
        // 11.
        original.Name = "CUSTOM";
        original.Cioap = "";
        Assert.Equal("GENERAL IN", library.LoadNamesFor(original)!.Value.Names.RelayDisplay(11));
    }

    [Fact]
    public void DiscoveryFindsCompletePairsOrTheLibrary()
    {
        using var machine = new TestFiles.Machine();
        var folder = MakeTemplates();

        // Folder discovery needs only a CIO/NAM pair and does not parse, so Broken is listed while
        // Arc, which lacks a NAM, is not.
        Assert.Equal("Broken:us,General:us,Handling:us,Seal:us", Keys(TemplateCatalog.DiscoverInFolder(folder, ControllerFamily.Dx200)));
        Assert.Equal("Handling:jp", Keys(TemplateCatalog.DiscoverInFolder(folder, ControllerFamily.Dx200, "jp")));
        // With no argument, Discover gives the same result as discovery in this template folder.
        Assert.Equal(Keys(TemplateCatalog.Discover(folder)), Keys(TemplateCatalog.Discover()));
        Assert.Equal(4, TemplateCatalog.Discover(ControllerFamily.Dx200).Count);
        Assert.Empty(TemplateCatalog.Discover(ControllerFamily.Yrc1000));

        var fromFiles = TemplateCatalog.Discover(ControllerFamily.Dx200).Single(t => t.Application == "Handling").Load();
        Assert.Equal("START", fromFiles.Names.RelayDisplay(10));

        // Once a library exists under the local data root, discovery lists its contents instead of
        // the folder's, so Broken disappears.
        MotomanImporter.Import(ControllerFamily.Dx200, AppInfo.LocalDataRoot("data"));
        Assert.Equal("General:us,Handling:us,Seal:us", Keys(TemplateCatalog.DiscoverAll()));
        var fromLibrary = TemplateCatalog.Discover(ControllerFamily.Dx200).Single(t => t.Application == "Seal");
        // Library-backed templates carry no CIO path.
        Assert.Equal("", fromLibrary.CioPath ?? "");
        Assert.Equal("SEAL", fromLibrary.Load().Name);
        // A DX100 template with empty paths has neither files nor a library to load from.
        Assert.Throws<FileNotFoundException>(() => new LadderTemplate("Seal", "Seal", "", "", ControllerFamily.Dx100).Load());
    }

    [Theory]
    [InlineData("Cio_Arc_Weld(2)_jp.tl", true, "Arc_Weld(2)", "jp")]
    [InlineData("CIO_SEAL_US.TL", true, "SEAL", "us")]
    [InlineData("Cio__us.tl", false, "", "us")]
    [InlineData("Cio_Arc.tl", false, "", "us")]
    [InlineData("Nam_Arc_us.tl", false, "", "us")]
    public void TemplateFileNamesGiveKeyAndLocale(string fileName, bool ok, string key, string locale)
    {
        // The prefix and extension match in any case, and the key keeps inner underscores and
        // parentheses. An empty key, a missing locale or a Nam prefix fail, and the locale still
        // comes back as "us" on failure.
        Assert.Equal((ok, key, locale), (TemplateCatalog.TryParseTemplateFile(fileName, out var k, out var l), k, l));
    }

    [Fact]
    public void NamFileIsFoundAndKeysAreHumanized()
    {
        var folder = TestFiles.NewFolder();
        TestFiles.Write(folder, "NAM_SEAL_US.TL", "");
        // The file name matches in any case, and a missing locale gives null.
        Assert.Equal(Path.Combine(folder, "NAM_SEAL_US.TL"), TemplateCatalog.FindNam(folder, "SEAL", "us", ".tl"));
        Assert.Null(TemplateCatalog.FindNam(folder, "SEAL", "jp", ".tl"));
        // Underscores become spaces, and a space is put before the parenthesis.
        Assert.Equal("Arc Weld (2)", TemplateCatalog.Humanize("Arc_Weld(2)"));
    }

    [Fact]
    public void ApplicationNamesResolve()
    {
        ApplicationRef App(string name) => new(name, name, "", "");
        var rows = new[] { App("ARC2"), App("ARC_1"), App("ARC"), App("HAND"), App("GENERAL"), App("SPOT(AIR)") };
        // An exact match ignores case, and "ARC WELDING" resolves to ARC.
        Assert.Equal("ARC2", ApplicationCatalog.Resolve(rows, "arc2", ""));
        Assert.Equal("ARC", ApplicationCatalog.Resolve(rows, "ARC WELDING", ""));
        // An empty first argument resolves from the second: "SPOT" finds "SPOT(AIR)".
        Assert.Equal("SPOT(AIR)", ApplicationCatalog.Resolve(rows, "", "SPOT"));
        Assert.Equal("GENERAL", ApplicationCatalog.Resolve(rows, "GEN", ""));
        // Among ARC2 and ARC_1 only, "AR" resolves to ARC_1 even though ARC2 comes first.
        Assert.Equal("ARC_1", ApplicationCatalog.Resolve(rows[..2], "AR", ""));
        Assert.Null(ApplicationCatalog.Resolve(rows, "XYZ", ""));
        Assert.Null(ApplicationCatalog.Resolve([], "ARC", ""));

        // GENERAL is chosen when present; without it, the first three rows give ARC2.
        Assert.Equal("GENERAL", ApplicationCatalog.FallbackApplication(rows));
        Assert.Equal("ARC2", ApplicationCatalog.FallbackApplication(rows[..3]));
        Assert.Null(ApplicationCatalog.FallbackApplication([]));

        // HAND maps to HANDLING, a custom name is trimmed and uppercased, and USER with a second
        // name gives APPLICATION.
        Assert.Equal("HANDLING", ApplicationCatalog.NamFileStem(null, "HAND", null));
        Assert.Equal("MYAPP1", ApplicationCatalog.NamFileStem("", " myapp1 ", ""));
        Assert.Equal("APPLICATION", ApplicationCatalog.NamFileStem("", "USER", "MY APP"));
        Assert.Equal("HANDLING", ApplicationCatalog.NamFileStem(CioParser.Parse(TestFiles.SampleText)));
    }
}
