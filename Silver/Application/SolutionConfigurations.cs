/*
 * Holds a solution's editable JSON configuration as five lists, extending BaseEditModel.
 */
using Silver.Models.Actions;
using Silver.Models.CustomStyleModels;
using Silver.Models.Dashboard.Grid;
using Silver.Models.EditModel;
using Silver.Models.Template;

namespace Silver.Application;

// The JSON side of a solution: actions, cards and grid layouts.
public class SolutionConfigurations : BaseEditModel
{
    /// <summary>
    /// Starts as an empty list, so callers can add items without a null check; the same holds for
    /// every list below.
    /// </summary>
    public List<IAction> Actions { get; set; } = new();

    public List<BeCard> BusinessEntityCards { get; set; } = new();

    public List<GridLayoutModel> BusinessEntityGridLayouts { get; set; } = new();

    public List<GridLayoutModel> UserDashboardLayouts { get; set; } = new();

    public List<CustomStylingModel> CustomStylings { get; set; } = new();
}
