using Silver.Models.Actions;
using Silver.Models.EditModel;

namespace Silver.Models.Dashboard.Grid;

// A grid (dashboard) layout, kept in the solution's JSON.
public class GridLayoutModel : BaseEditModel
{
    public string Id { get; set; }

    public string LayoutName { get; set; }

    public string BusinessEntity { get; set; }

    public List<GridBaseItem> LayoutItems { get; set; } = new();

    // Decides whether a user dashboard is shown.
    public MethodCallerAction VisibleMethodAction { get; set; }
}
