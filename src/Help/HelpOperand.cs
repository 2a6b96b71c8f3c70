namespace LadderEditor.Core.Help;

/// <summary>One formal operand from an instruction's <c>Operand</c> heading, with its Table 5.
/// <para>
/// <paramref name="Name"/> is the operand as the operation-code row writes it, such as
/// <c>D1</c> or <c>n</c> (see <see cref="HelpCatalog.OperandCodes"/>);
/// <paramref name="Role"/> is Table 5's <c>Meaning</c> column, with its <c>* 1</c>/<c>* 2</c>
/// footnotes left attached where the manual wrote them.  <paramref name="Allowed"/> is the
/// <c>Operand Areas and Ranges Available</c> cell: the areas the operand may name, and, in a few
/// instructions, restrictions the manual adds as prose (PLSY's no-branch-number rule).
/// </para>
/// </summary>
public sealed record HelpOperand(string Name, string Role, string Allowed);
