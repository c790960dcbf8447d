/*
 * One named value of a solution's variable list, both kept as text.
 */
namespace Silver.Models.EditModel.Solution;

public class SolutionVariable : BaseEditModel
{
    public string Name { get; set; }

    public string Value { get; set; }
}
