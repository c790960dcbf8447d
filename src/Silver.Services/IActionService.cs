using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.ViewModels;
using Silver.Application;

namespace Silver.Services;

/// <summary>
/// Loads, validates, saves, imports, exports and runs actions within a solution. The UI requests
/// below are events that carry a TaskCompletionSource for the subscriber's answer and a
/// CancellationTokenSource.
/// </summary>
public interface IActionService
{
    /// <summary>
    /// Plain delegate property: assigning replaces any earlier handler, and invoking it needs a
    /// null check when none is set.
    /// </summary>
    System.Action ActionsChanged { get; set; }

    /// <summary>
    /// Time delay in milliseconds, added after every user action and method action is handled. Can be used for debugging the test
    /// </summary>
    int DebugDelay { get; set; }

    /// <summary>
    /// If true, debug delay will be used
    /// </summary>
    bool EnableDebug { get; set; }

    /// <summary>
    /// Containers for storing error messages
    /// </summary>
    Errors Errors { get; set; }

    /// <summary>
    /// Clones provided action.
    /// </summary>
    /// <param name="action">Action to be cloned.</param>
    /// <returns>Cloned action.</returns>
    IAction CloneAction(IAction action);

    /// <summary>
    /// Converts provided actions into byte array of a ZIP.
    /// </summary>
    /// <param name="actions">List of actions to be exported.</param>
    /// <returns>ZIP byte array.</returns>
    Task<byte[]> ConvertToJsonListData(List<IAction> actions);

    /// <summary>
    /// Converts JSON files to actions.
    /// </summary>
    /// <param name="jsonFiles">JSON files from a zip archive.</param>
    /// <returns>List of actions.</returns>
    List<IAction> ConvertJsonFilesToAction(List<string> jsonFiles);

    /// <summary>
    /// Evaluates constraints.
    /// </summary>
    /// <param name="constraintEditModel">Constraints edit model.</param>
    /// <param name="be">Business entity.</param>
    /// <returns>True, if method action/user action can be ran.</returns>
    bool EvaluateConstraints(SilverSolution solution, ConstraintsEditModel constraintEditModel, IBusinessEntity be,
        IAction action);

    /// <summary>
    /// Evaluates if the user action should be enabled.
    /// </summary>
    /// <param name="userAction">User action to check.</param>
    /// <param name="be">Business entity.</param>
    /// <returns>True, if the action should be enabled.</returns>
    Task<bool> EvaluateUserActionEnable(SilverSolution solution, UserAction userAction, IBusinessEntity be);

    /// <summary>
    /// Evaluates if the user action should be visible.
    /// </summary>
    /// <param name="userAction">User action to check.</param>
    /// <param name="be">Business entity.</param>
    /// <returns>True, if the actions should be visible.</returns>
    Task<bool> EvaluateUserActionVisibility(SilverSolution solution, UserAction userAction, IBusinessEntity be);

    /// <summary>
    /// Extracts json files from zip archive.
    /// </summary>
    /// <param name="archivePath">Path of the zip archive.</param>
    /// <returns>List of json files parsed to strings.</returns>
    List<string> ExtractJsonFiles(string archivePath);

    /// <summary>
    /// Provides a list of action group names.
    /// </summary>
    /// <param name="actions">Actions containing group names.</param>
    /// <returns>List of combo box models containing group names.</returns>
    List<SilverComboBoxModel> GetActionsGroupNames(List<IAction> actions);

    /// <summary>
    /// Background actions defined in the given solution.
    /// </summary>
    List<BackgroundAction> GetBackgroundActions(SilverSolution solution);

    /// <summary>
    /// Gets a list of event actions
    /// </summary>
    /// <returns>List of event actions</returns>
    List<EventAction> GetEventActions(SilverSolution solution);

    /// <summary>
    /// Gets a list of event actions for provided business entity
    /// </summary>
    /// <param name="sbe">Silver business entity to get events for</param>
    /// <returns>List of event actions</returns>
    List<EventAction> GetEventActions(SilverSolution solution, SilverBusinessEntity sbe);

    /// <summary>
    /// Gets a list of event actions of provided type for provided business entity
    /// </summary>
    /// <param name="sbe">Silver business entity to get events for</param>
    /// <param name="type">Event action type to get</param>
    /// <returns>List of event actions</returns>
    List<EventAction> GetEventActions(SilverSolution solution, SilverBusinessEntity sbe, EventActionType type);

    /// <summary>
    /// Gets method action from storage
    /// </summary>
    /// <param name="methodId">Method action id</param>
    /// <returns>Method action</returns>
    MethodAction GetMethodAction(SilverSolution solution, string methodId, bool serialized = true);

    /// <summary>
    /// Gets a list of extended method actions from storage
    /// </summary>
    List<MethodAction> GetMethodActions(SilverSolution solution);

    /// <summary>
    /// Returns a list of group names of method actions
    /// </summary>
    /// <returns>List of group names</returns>
    IEnumerable<string> GetMethodActionsGroupList(SilverSolution solution);

    /// <summary>
    /// Creates a handler tied to the given state id.
    /// </summary>
    ActionHandler GetNewActionHandler(Guid stateID);

    /// <summary>
    /// Gets a list of user actions from storage
    /// </summary>
    List<UserAction> GetUserActions(SilverSolution solution, string controllerName);

    /// <summary>
    /// Imports an action.
    /// </summary>
    /// <param name="actionJson">Serialized json action string.</param>
    /// <param name="overwrite">If the generic method should override the method, if it already exists.</param>
    /// <returns>Returns true if action was imported.</returns>
    Task<SilverActionResult> ImportAction(SilverSolution solution, string actionJson, bool overwrite = false);

    /// <summary>
    /// Runs a background action within the solution.
    /// </summary>
    Task RunBackgroundAction(SilverSolution solution, BackgroundAction bgAction);
    /// <summary>
    /// Runs a background worker action; it takes the same BackgroundAction type as
    /// RunBackgroundAction.
    /// </summary>
    Task RunBackgroundWorkerAction(SilverSolution solution, BackgroundAction bgWorkerAction);
    /// <summary>
    /// Runs the event actions of the given type for one business entity.
    /// </summary>
    Task RunEventAction(SilverSolution solution, SilverBusinessEntity sbe, EventActionType eventActionType);

    /// <summary>
    /// Looks the method up by id; actionHandler is optional and defaults to null.
    /// </summary>
    Task<ReturnAction> RunMethodAction(SilverSolution solution, string methodId,
        List<ActionVariable> requiredActionVariables, ActionHandler actionHandler = null);

    /// <summary>
    /// Same as RunMethodAction, but takes the method object instead of an id.
    /// </summary>
    Task<ReturnAction> RunSubMethodAction(SilverSolution solution, MethodAction method, List<ActionVariable> requiredActionVariables, ActionHandler actionHandler = null);

    /// <summary>
    /// The stateId has the same Guid type that GetNewActionHandler takes.
    /// </summary>
    Task RunUserAction(SilverSolution solution, UserAction userAction, IBusinessEntity businessEntity, Guid stateId);

    /// <summary>
    /// Validates an action.
    /// </summary>
    /// <param name="action">Action object with required properties.</param>
    /// <returns>A list of validation error messages.</returns>
    List<SilverActionResult> ValidateAction(SilverSolution solution, IAction action);

    /// <summary>
    /// Save an action
    /// </summary>
    Task SaveAction(SilverSolution solution, IAction action);

    /// <summary>
    /// Saves a copy of an action with new name.
    /// </summary>
    /// <param name="action">Copied action.</param>
    /// <param name="newName">Name of the new action.</param>
    Task<IAction> SaveAs(SilverSolution solution, IAction action, string newName);
    /// <summary>
    /// Asks the user to confirm an alert; the TaskCompletionSource&lt;bool&gt; carries the answer.
    /// </summary>
    event Action<AlertAction, TaskCompletionSource<bool>, CancellationTokenSource> OnConfirmActionRequest;
    /// <summary>
    /// Offers a file download as a Guid, a name and raw bytes, with a bool completion for the
    /// result.
    /// </summary>
    event Action<Guid, string, byte[], TaskCompletionSource<bool>, CancellationTokenSource> OnDownloadFile;
    /// <summary>
    /// Asks the user for input defined by the InputAction.
    /// </summary>
    event Action<string, InputAction, TaskCompletionSource<bool>, CancellationTokenSource> OnInputActionRequest;

    /// <summary>
    /// Shows or hides a loading state: the bool switches it, with a message and a Guid.
    /// </summary>
    event Action<bool, string, Guid, CancellationTokenSource> OnLoading;

    /// <summary>
    /// Asks subscribers to refresh; it carries no data.
    /// </summary>
    event Action OnRefreshRequest;

    /// <summary>
    /// Submits a business entity form; the result arrives through
    /// TaskCompletionSource&lt;SilverActionResult&gt;.
    /// </summary>
    event Action<string, SilverActionRequest, TaskCompletionSource<SilverActionResult>, CancellationTokenSource>
        OnSbeFormSubmit;

    /// <summary>
    /// Supplies the user service after construction instead of through the constructor.
    /// </summary>
    void SetUserService(IUserService userService);
}
