// Lists a .cio program with the problems of each rung, saves it into a cell of a workspace
// and prints the cell's status line and history.
using LadderEditor.Core.Compile;
using LadderEditor.Core.Models;
using LadderEditor.Core.Parsing;
using LadderEditor.Core.Versioning;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: LadderEditor.Example <program.cio> <workspace folder>");
    return 2;
}

CioProgram program;
// Only file access, permission and parse failures are reported, with exit code 1. Any other
// exception is left to propagate.
try
{
    program = CioParser.ParseFile(args[0]);
}
catch (Exception error) when (error is IOException or UnauthorizedAccessException or CioParseException)
{
    Console.Error.WriteLine($"{args[0]}: {error.Message}");
    return 1;
}

// System rungs are listed before user rungs, the same order as PART 1 and PART 2 of the file.
foreach (var part in new[] { LadderPart.System, LadderPart.User })
{
    foreach (var line in CioListing.Lines(program, part))
    {
        // Each line starts with its file line number, right-aligned to five columns, then the
        // label that CioListing builds from the part and rung index.
        Console.WriteLine($"{line.FileLine,5}  {CioListing.Label(part, line.Rung.Index)}  {line.Text}");
        foreach (var problem in InstructionRules.Check(line.Instruction))
            Console.WriteLine($"       ! {problem}");
        // The stack check runs once per rung, at its terminating line, so its problems print after
        // the whole rung. Depth restarts at 0 for each rung, and OfType<string> keeps only the
        // non-null messages that Step returns.
        if (line.IsTerminator)
        {
            var depth = 0;
            foreach (var problem in line.Rung.Instructions.Select(i => RungStack.Step(ref depth, i.Opcode)).OfType<string>())
                Console.WriteLine($"       ! {problem}");
        }
    }
}

using var session = new CellSession(new CellWorkspace(args[1]));
// A missing or unrecognised marker falls back to the Dx200 family.
var family = ControllerProfile.FromMarker(program.Marker).Family;
// The cell is keyed by the name derived from the program, so saving the same program again finds
// its existing cell instead of creating another.
var cell = session.Workspace.FindOrCreateByKey(CellSession.CellName(program), family);
session.Open(cell.Id);
session.Workspace.SaveEditor(cell.Id, program, null);
Console.WriteLine(session.StatusLine());
foreach (var card in session.Workspace.ListHistoryCards(cell.Id))
    Console.WriteLine($"  {card.Primary.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm}  {card.Primary.Trigger}  {string.Join(", ", card.Badges)}");
return 0;
