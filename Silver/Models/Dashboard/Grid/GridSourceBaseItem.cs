using Silver.Models.Actions;

namespace Silver.Models.Dashboard.Grid;

// A grid item whose content can come from a method action.
public class GridSourceBaseItem : GridBaseItem
{
    public MethodCallerAction SourceMethodAction { get; set; }
}
