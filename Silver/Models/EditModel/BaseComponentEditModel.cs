namespace Silver.Models.EditModel;

// A part of a solution that the dependency analysis can start from or reach: edit models, actions, cards, layouts.
public abstract class BaseComponentEditModel
{
}
