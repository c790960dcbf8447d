namespace Silver.Models.Actions;

// An action that works on the business entities of the controller TargetName (entity actions and entity forms).
public interface IEntityAction : IAction
{
    /// <summary>
    /// Holds the controller name as written in the compact node's target; the converters copy it
    /// unchanged in both directions.
    /// </summary>
    string TargetName { get; set; }
}
