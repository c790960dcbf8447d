using Silver.Models.EditModel;

namespace Silver.Models.CustomStyleModels;

// A custom styling of the solution, kept in the solution's JSON.
public class CustomStylingModel : BaseEditModel
{
    public string Name { get; set; }
}
