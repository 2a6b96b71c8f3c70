using LadderEditor.Core.Models;
using LadderEditor.Core.Templates;

namespace LadderEditor.Core.Documents;

/// <summary>File names of a ladder project folder.</summary>
public static class LadderProject
{
    /// <summary>The application's label file, e.g. HANDLING.NAM.</summary>
    public static string ApplicationNamFileName(CioProgram program) => ApplicationCatalog.NamFileStem(program) + ".NAM";
}
