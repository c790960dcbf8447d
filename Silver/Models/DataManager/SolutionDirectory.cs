using Silver.Models.EditModel;

namespace Silver.Models.DataManager;

// A directory of the solution's files.
public class SolutionDirectory : BaseEditModel
{
    public string DirectoryName { get; set; }
}
