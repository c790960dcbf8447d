using Silver.Application;
using Silver.Models.Actions;
using Silver.Models.Dashboard.Grid;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.EditModel.Controller;
using Silver.Models.SilverMenus;


namespace Silver.Services.EditorServices;

/// <summary>
/// Editor support for actions. It covers Monaco suggestions, variable meta lookups and checks for
/// where a method action is used across actions, subcontrollers, menus, dashboards and business
/// properties.
/// </summary>
public interface IActionEditService
{
    /// <summary>
    /// Gets all suggestions from the die environment variables
    /// </summary>
    /// <returns></returns>
    List<MonacoSuggestionModel> GetEnvironmentSecrets();

    /// <summary>
    /// Gets all suggestions from the solutionconfiguration variables
    /// </summary>
    /// <returns></returns>
    List<MonacoSuggestionModel> GetEnvironmentSuggestions();

    /// <summary>
    /// Gets all suggestions from the solution bootstrapvariables variables
    /// </summary>
    /// <returns></returns>
    List<MonacoSuggestionModel> GetFullBootstrapSuggestions();

    /// <summary>
    /// Returns all monaco suggestions from the returnactions of the methods return action
    /// </summary>
    /// <param name="solution"></param>
    /// <param name="methodAction"></param>
    /// <returns></returns>
    List<MonacoSuggestionModel> GetMethodReturnSuggestions(SilverSolution solution, MethodAction methodAction);

    /// <summary>
    /// Gets all the suggestions of the authenics settings of the solutionconfiguration
    /// </summary>
    /// <returns></returns>
    List<MonacoSuggestionModel> GetSecuritySuggestions();

    /// <summary>
    /// Returns all variables or suggestions that are possible, possible suggestions are based of all variables (including solutioncreator variables) in the editing the action
    /// </summary>
    /// <param name="solution"></param>
    /// <param name="action"></param>
    /// <param name="excludeVariables"></param>
    /// <returns></returns>
    List<MonacoSuggestionModel> GetSuggestions(SilverSolution solution, IAction action, List<string>? excludeVariables = null);
    /// <summary>
    /// Suggestions that take no solution or action, unlike GetSuggestions.
    /// </summary>
    List<MonacoSuggestionModel> GetSystemSuggestions();

    /// <summary>
    /// Returns a list of all incoming  ActionVariableMetas that relate to the specified type
    /// </summary>
    /// <param name="action"></param>
    /// <returns></returns>
    List<ActionVariableMeta> GetIncomingVariableMetasByType(IAction action, ActionVariableTypes type);

    /// <summary>
    /// Returns a list of all incoming ActionVariableMetas that relate to the specfified name.
    /// </summary>
    /// <param name="action"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    List<ActionVariableMeta> GetIncomingVariableMetasByName(IAction action, string name);

    /// <summary>
    /// Returns the incomming ActionVariableMeta of the source
    /// </summary>
    /// <param name="action"></param>
    /// <param name="source"></param>
    /// <returns></returns>
    List<ActionVariableMeta> GetIncomingVariableMetasBySource(IAction action, string source);

    /// <summary>
    /// Find all returnactions that are within this actionlist
    /// </summary>
    /// <param name="action"></param>
    /// <returns></returns>
    List<ReturnAction> FindReturnActions(IAction action);


    /// <summary>
    /// Checks if methodAction is being used in the list of actions
    /// </summary>
    /// <param name="action"></param>
    /// <param name="actionList"></param>
    /// <returns></returns>
    List<IAction> MethodActionUsedInActions(IAction action, List<IAction> actionList);

    /// <summary>
    /// Checks if the action is used in any of the subcontrollers actions
    /// </summary>
    /// <param name="action"></param>
    /// <param name="controllerList"></param>
    /// <returns></returns>
    Dictionary<string, List<string>> MethodActionUsedInSubcontrollers(IAction action, List<BusinessControllerEditModel> controllerList);

    /// <summary>
    /// Checks if given action is being in a Dynamic Menu. Returned a List containing the Parent menu name
    /// </summary>
    /// <param name="action"></param>
    /// <param name="dynamicMenus"></param>
    /// <returns></returns>
    List<string> MethodActionUsedInDynamicMenu(IAction action, SilverDynamicMenus dynamicMenus);

    /// <summary>
    /// Checks if given methodAction is being in a Dashboard. Returned a List containing the Parent dashboards
    /// </summary>
    /// <param name="solution"></param>
    /// <param name="action"></param>
    /// <returns></returns>
    List<GridLayoutModel> MethodActionUsedInDashboards(SilverSolution solution, IAction action);


    /// <summary>
    /// Checks if given action is being used in any of the controllers property
    /// </summary>
    /// <param name="action"></param>
    /// <param name="businessEntityList"></param>
    /// <returns></returns>
    Dictionary<string, List<string>> MethodActionUsedInBusinessProperty(IAction action, List<BusinessEntityEditModel> businessEntityList);

    /// <summary>
    /// Returns a list of all properties in the business entity of the outputaction, because the source is comming from
    /// the outputunit of the method action
    /// </summary>
    /// <param name="solution"></param>
    /// <param name="targetMethodVariable"></param>
    /// <returns></returns>
    List<string> GetSourceActionBusinessEntityProperties(SilverSolution solution, ActionVariableMeta targetMethodVariable);

    /// <summary>
    /// Finds the main action that contains the action with the given id. The lookup is by id string
    /// within the given solution.
    /// </summary>
    IAction GetParentMainAction(SilverSolution solution, string actionId);

    /// <summary>
    /// Returns a list of all methodactions that are being used with an actionlist
    /// </summary>
    /// <param name="action"></param>
    /// <param name="allActions"></param>
    /// <returns></returns>
    List<IAction> GetUsedInMethodActions(IAction action, List<IAction> allActions);
}
