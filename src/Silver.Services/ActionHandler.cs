/*
 * Drives a run of actions for one user session. The constructor resolves services from the
 * provider and sets up a cancellation source that it shares with the tracker for detached child
 * method runs. Each Run entry point records the starting action and solution, prepares context
 * variables, then calls RunAction. User, event and method runs race RunAction against
 * cancellation, call FinalizeCancellation and wait for child methods to finish. The UI takes part
 * through the callback properties, and LogDebug throws once the shared token is cancelled, which
 * stops preparation.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Extensions;
using Silver.Models.Actions;
using Silver.Models.EditModel.CopyAction;
using Silver.Security;
using Silver.Models.SilverModels;
using System.Threading;
using Silver.BusinessControllers;
using Silver.Core;
using Silver.Models;
using SilverSolution = Silver.Application.SilverSolution;
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Routing.Constraints;
using Microsoft.IdentityModel.Tokens;

namespace Silver.Services;

public partial class ActionHandler
{
    /// <summary>
    /// Holds an authorization failure from the run; background runs and non-interactive method runs
    /// rethrow it once they finish.
    /// </summary>
    public OutgoingAuthorizationProblemException? AuthorizationProblem { get; private set; }

    private readonly IUserService userService;
    private readonly IControllerService controllerService;
    private readonly IValueEvaluatorService valueEvaluatorService;
    private readonly IMathService mathService;
    private ISilverPdfGenerator pdfGenerator;
    private IImageCompressor imageCompressor;
    private ActionHandlerRegistry _registry = null!;
    private bool enableDebug;
    private readonly ChildMethodExecutionTracker childMethodExecutions;

    /// <summary>
    /// Set for background runs and for method runs that aren't user-interactive.
    /// </summary>
    private bool suppressNotification = false;
    private int debugDelay = 0;
    public bool TaskCompleted = false;

    private IAction CurrentAction = null!;
    private BreakpointResult BreakpointResult;
    /// <summary>
    /// May come from the caller, so cancelling it elsewhere also cancels this handler and its child
    /// methods. It is also passed to every UI callback.
    /// </summary>
    private CancellationTokenSource CancellationTokenSource;

    private SilverSolution solution = null!;
    private ReturnAction returnAction = null!;
    private CircuitContext _circuitContext = null!;
    private readonly HashSet<IAction> authorizationRetryAttempted = new();

    /// <summary>
    /// The provider must resolve every service requested below, because GetRequiredService throws
    /// otherwise. The user is read once here, so it reflects the login at construction time.
    /// </summary>
    public ActionHandler(
        IServiceProvider serviceProvider,
        bool enableDebug,
        int debugDelay,
        CancellationTokenSource? cts = null)
    {
        TaskCompleted = false;
        CancellationTokenSource = cts ?? new CancellationTokenSource();
        // The tracker shares the run's token, so cancelling the run reaches child method
        // executions too, and their failures go to LogDetachedChildMethodFailure.
        this.childMethodExecutions = new ChildMethodExecutionTracker(
            CancellationTokenSource.Token,
            this.LogDetachedChildMethodFailure);
        this.enableDebug = enableDebug;
        this.debugDelay = debugDelay;
        ServiceProvider = serviceProvider;
        userService = ServiceProvider.GetRequiredService<IUserService>();
        User = userService.GetLoggedInUser(null);
        controllerService = ServiceProvider.GetRequiredService<IControllerService>();
        valueEvaluatorService = ServiceProvider.GetRequiredService<IValueEvaluatorService>();
        mathService = ServiceProvider.GetRequiredService<IMathService>();
        pdfGenerator = ServiceProvider.GetRequiredService<ISilverPdfGenerator>();
        imageCompressor = ServiceProvider.GetRequiredService<IImageCompressor>();
        _registry = ServiceProvider.GetRequiredService<ActionHandlerRegistry>();
        _circuitContext = ServiceProvider.GetRequiredService<CircuitContext>();
    }

    public Action? OnRefreshRequest { get; set; }
    public Action<AlertAction, TaskCompletionSource<bool>, CancellationTokenSource>? OnConfirmRequest { get; set; }
    public Action<string, byte[], TaskCompletionSource<bool>, CancellationTokenSource>? OnDownloadFile { get; set; }
    public Action<IAction, BreakpointPosition, TaskCompletionSource<BreakpointResult>, CancellationTokenSource>? OnBreakpointHit { get; set; }
    public Action<IAction, ActionHandler, TaskCompletionSource<bool>, CancellationTokenSource>? OnStepIntoInitiated { get; set; }
    public Action<TaskCompletionSource<bool>, CancellationTokenSource>? OnStepOut { get; set; }
    public Action? OnActionFinished { get; set; }
    public IServiceProvider ServiceProvider { get; }
    public Action<bool, string, CancellationTokenSource>? OnLoading { get; set; }
    public IStartingAction StartingAction { get; set; }
    
    public string DisplayLabel { get; set; }
    public DateTime? StartedAt { get; set; }
    public SilverUserSession User
    {
        get; set;
    }

    public UserAction UserAction => (StartingAction as UserAction)!;

    public IBusinessEntity? BusinessEntity { get; set; }

    public Action<InputAction, TaskCompletionSource<bool>, CancellationTokenSource>? OnInputRequest { get; set; }

    public Action<SilverActionRequest, TaskCompletionSource<SilverActionResult>, CancellationTokenSource>? OnSbeFormSubmit { get; set; }

    /// <summary>
    /// Runs a user-triggered action against one business entity. It exposes the entity as a
    /// contextual variable and stops early when the visible or enable constraints fail. Otherwise
    /// it works out the display label, may pause at a breakpoint and fills the declared local
    /// variables. It then runs the action until the action completes or the run is cancelled.
    /// </summary>
    public async Task RunUserAction(SilverSolution solution,
        UserAction userAction, IBusinessEntity businessEntity)
    {
        BusinessEntity = businessEntity;
        StartingAction = userAction;
        CurrentAction = userAction;
        StartedAt = DateTime.Now;

        await LogDebug(userAction, ActionLogPoint.BeforeRun);

        var sourceName = userAction.Name + ":" + businessEntity.Configuration.Name;
        this.solution = solution;
        // The entity is registered before constraints are checked, under Local:BusinessEntity:
        // plus the target controller name, e.g. Local:BusinessEntity:Orders.
        userAction.LocalVariables.Add(
            new ActionVariable(userAction, "Local:BusinessEntity:" + userAction.TargetController, businessEntity, ActionVariableTypes.Contextual));

        // Constraints are evaluated only when some exist, so an empty list means the action is
        // visible and enabled.
        if (userAction.VisibleConstraints.Constraint.Count > 0 && !EvaluateWhereConstraint(userAction, userAction.VisibleConstraints))
        {
            CompleteUserActionWithoutExecution(userAction, "User action is not visible for the current context.");
            return;
        }
        
        if (userAction.EnableConstraints.Constraint.Count > 0 && !EvaluateWhereConstraint(userAction, userAction.EnableConstraints))
        {
            CompleteUserActionWithoutExecution(userAction, "User action is not enabled for the current context.");
            return;
        }
        
        await LogDebug(userAction, ActionLogPoint.AfterRunParameters);

        this.DisplayLabel = userAction.DisplayLabel.Result = GetParameterValue(UserAction.DisplayLabel, userAction, null);


        // An empty label falls back to the action name and entity text; e.g. Approve and Order 42
        // give Approve:Order 42. If the entity has no text either, the label stays empty.
        if (String.IsNullOrEmpty(DisplayLabel))
        {
            if (!String.IsNullOrEmpty(businessEntity.DisplayText))
            {
                DisplayLabel = userAction.Name + ":" + businessEntity.DisplayText;
            }
        }



        // A pause happens when the action asks for one or when the previous breakpoint answer was
        // StepOver or CreateBreakpoint. The new answer is kept for the next check.
        if (userAction.PreActionBreakpoint || BreakpointResult == BreakpointResult.StepOver || BreakpointResult == BreakpointResult.CreateBreakpoint)
        {
            BreakpointResult = await HitBreakPoint(userAction, BreakpointPosition.PreAction);

        }

        foreach (var actionVariableMeta in userAction.GetLocalVariables())
        {
            var v = GetMappedVariable(userAction, actionVariableMeta, "Local", null);
            v.Variable = actionVariableMeta.LocalName switch
            {
                "ActionName" => userAction.Name,
                "ActionDescription" => userAction.Description,
                "DisplayLabel" => userAction.DisplayLabel.Result,
                "LocalBusinessEntity" => businessEntity,
                _ => v.Variable
            };

            // A variable already present under the same name is kept, so a declared variable is
            // never added twice.
            var isAvAvailable = userAction.LocalVariables.Any(x => x.Name == v.Name);
           
            if (!isAvAvailable)
            {
                userAction.LocalVariables.Add(v);

                await LogDebug(userAction, ActionLogPoint.AfterRunParameters);
            }
        }

        // Single-run actions that can't be cancelled subscribe to the circuit handler for the run,
        // and the finally block unsubscribes even if the run throws.
        if (userAction.SingleRun && !userAction.AllowCancel)
        {
            SubToCircuitHandler();
            try
            {
                var actionResult = this.RunAction(userAction);
                var cancelResult = CancellationTokenSource.Token.AsTask();
                // WhenAny ends on whichever finishes first, the action or the cancellation of the
                // shared token, and FinalizeCancellation gets both tasks to settle the outcome.
                // Child methods are joined before the loading indicator is turned off.
                var completed = await Task.WhenAny(actionResult, cancelResult);
                this.FinalizeCancellation(userAction, completed, cancelResult);
                await childMethodExecutions.JoinAsync();
                OnLoading?.Invoke(false, "", CancellationTokenSource);
                TaskCompleted = true;
            }
            finally
            {
                UnSubFromCircuitHandler();
            }
        }
        else
        {
            var actionResult = this.RunAction(userAction);
            var cancelResult = CancellationTokenSource.Token.AsTask();
            var completed = await Task.WhenAny(actionResult, cancelResult);
            this.FinalizeCancellation(userAction, completed, cancelResult);
            await childMethodExecutions.JoinAsync();
            OnLoading?.Invoke(false, "", CancellationTokenSource);
            TaskCompleted = true;
        }
    }


    public async Task RunEventAction(SilverSolution solution,
        EventAction eventAction,
        SilverBusinessEntity? sbe = null)
    {
        this.StartingAction = eventAction;

        await LogDebug(eventAction, ActionLogPoint.BeforeRun);

        // Constraints form an OR of AND groups: with groups [A, B] and [C], the action runs when A
        // and B hold, or when C holds. Each group stops at its first false constraint, and the
        // outer loop stops at the first group that passes.
        var hasConstraints = eventAction.OrConstraint.Any(x => x.Constraint.Count > 0);

        bool orConstraintResult = false;
        foreach (var orConstraint in eventAction.OrConstraint)
        {

            bool andConstraintResult = true;
            foreach (var andConstraint in orConstraint.Constraint)
            {
                // The left side comes from the entity's data and the right side from the action's
                // parameters; with no entity, null is passed as data.
                andConstraint.PropertyValue = valueEvaluatorService.GetParameterValue(andConstraint.PropertyParameter, sbe?.Data);
                andConstraint.ParamValue = GetParameterValue( andConstraint.PropertyValueParameter, eventAction, null);

                bool isTrueResult = valueEvaluatorService.EvaluateCondition(andConstraint);

                if (!isTrueResult)
                {
                    andConstraintResult = false;
                    break;
                }
            }
            if (andConstraintResult)
            {
                orConstraintResult = true;
                break;
            }
        }


        // With no constraints the action always runs. When constraints exist and none pass,
        // nothing runs and TaskCompleted stays false.
        if ((!hasConstraints) || orConstraintResult)
        {

            this.solution = solution;
            var sourceBseName = eventAction.Name + ":" + sbe?.Data.Configuration.Name;
            if (sbe != null)
            {
                eventAction.LocalVariables.Add(
                    new ActionVariable(
                        eventAction,
                        "EventActionBusinessEntity", sbe.Data, ActionVariableTypes.BusinessEntity));

                await LogDebug(eventAction, ActionLogPoint.AfterRunParameters);
            }

            var actionResult = this.RunAction(eventAction);
            var cancelResult = CancellationTokenSource.Token.AsTask();
            var completed = await Task.WhenAny(actionResult, cancelResult);
            this.FinalizeCancellation(eventAction, completed, cancelResult);
            await childMethodExecutions.JoinAsync();
            TaskCompleted = true;
        }
    }


    /// <summary>
    /// Runs without a UI: notifications are suppressed and RunAction is awaited directly, with no
    /// race against cancellation. An authorization problem recorded during the run is rethrown to
    /// the caller after child methods finish.
    /// </summary>
    public async Task RunBackgroundAction(SilverSolution solution, BackgroundAction bgAction)
    {
        this.StartingAction = bgAction;
        await LogDebug(bgAction, ActionLogPoint.BeforeRun);

        suppressNotification = true;

        this.solution = solution;

        await this.RunAction(bgAction);

        await this.childMethodExecutions.JoinAsync();

        if (AuthorizationProblem is not null)
        {
            throw AuthorizationProblem;
        }
    }

    public async Task<ReturnAction?> RunMethodAction(SilverSolution solution, MethodAction method, List<ActionVariable> requiredActionVariables)
    {
        this.StartingAction = method;
        await LogDebug(method, ActionLogPoint.BeforeRun);
        // A Resume answer at a breakpoint cancels the shared token, so a method started afterwards
        // returns null without running.
        if (BreakpointResult == BreakpointResult.Resume) return null;

        suppressNotification = !method.IsUserInteractive;
        this.solution = solution;
        // The caller's variables become the method's incoming variables, the inputs its actions
        // can read.
        method.IncomingVariable = requiredActionVariables;

        var actionResult = this.RunAction(method!);
        var cancelResult = CancellationTokenSource.Token.AsTask();
        var completed = await Task.WhenAny(actionResult, cancelResult);
        this.FinalizeCancellation(method, completed, cancelResult);
        await childMethodExecutions.JoinAsync();
        TaskCompleted = true;
        OnActionFinished?.Invoke();

        if (AuthorizationProblem is not null && !method.IsUserInteractive)
        {
            throw AuthorizationProblem;
        }

        // Returns the returnAction field, which is null unless the run stored one.
        return returnAction;
    }

    /// <summary>
    /// Serves as the cancellation checkpoint called throughout preparation. Once the shared token
    /// is cancelled it throws OperationCanceledException, which ends the current step.
    /// </summary>
    private async Task LogDebug(IAction action, ActionLogPoint logType = default, string message = null)
    {
        CancellationTokenSource.Token.ThrowIfCancellationRequested();
        if (CancellationTokenSource.Token.IsCancellationRequested)
        {
            this.TaskCompleted = true;
        }
    }

    /// <summary>
    /// Hands the action to the UI through OnBreakpointHit and waits until the UI completes the
    /// TaskCompletionSource with an answer; without a handler it returns DoNotAskToBreak at once.
    /// BreakpointPosition is set only while waiting, so the UI can show where the action stopped. A
    /// Resume answer cancels the whole run.
    /// </summary>
    private async Task<BreakpointResult> HitBreakPoint(IAction action, BreakpointPosition breakpointPosition)
    {
        TaskCompletionSource<BreakpointResult> breakpointTask = new TaskCompletionSource<BreakpointResult>(action);
        if (OnBreakpointHit != null)
        {

            action.BreakpointPosition = breakpointPosition;
            OnBreakpointHit?.Invoke(action, breakpointPosition, breakpointTask, CancellationTokenSource);
            var breakpointResult = await breakpointTask.Task;

            action.BreakpointPosition = null;
            if (breakpointResult == BreakpointResult.Resume)
            {
                await this.CancellationTokenSource?.CancelAsync();
            }


            return breakpointResult;
        }

        return BreakpointResult.DoNotAskToBreak;
    }



}
