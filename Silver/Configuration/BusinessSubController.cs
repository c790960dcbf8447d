using Silver.Models.EditModel.CopyAction;

namespace Silver.Configuration;

// A sub-controller of a business controller: a list of another controller, filtered by the Where constraints.
public class BusinessSubController
{
    public string Id { get; set; }

    public string BusinessController { get; set; }

    public string BusinessEntityListName { get; set; }

    public ConstraintsEditModel Where { get; set; } = new();
}
