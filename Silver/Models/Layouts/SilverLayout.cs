using Silver.Models.EditModel;

namespace Silver.Models.Layouts;

// A page layout of the solution.
public class SilverLayout : BaseEditModel
{
}
