/*
 * Enumeration only, with no behaviour: the 29 named points take values 0 through 28 in declared
 * order.
 */
namespace Silver.Models.Actions;

// Where in the run of an action a debug log entry is written.
public enum ActionLogPoint
{
    Start,
    BeforeRun,
    AfterRunParameters,
    Queued,
    Initialized,
    RunStart,
    PreRun,
    Pre,
    PreAction,
    Input,
    ActionStart,
    BeforeEvaluateVariables,
    ParseParameter,
    PostProcessing,
    AfterInsertingIntoDatabase,
    AfterSettingVariables,
    PostBreakpoint,
    MapIncomingVariablesStart,
    MapIncomingVariablesLocalEnd,
    MapIncomingVariablesNextActionStart,
    MapIncomingVariablesNextActionEnd,
    IncomingVariableMapStart,
    IncomingVariableMapEnd,
    BeforeRunNextAction,
    AfterRunNextAction,
    ActionEnd,
    Post,
    PostAction,
    End,
    /// <summary>
    /// These lowercase aliases share the values of Input and ActionStart, so parsing either
    /// spelling gives the same value, and Enum.ToString may return either name.
    /// </summary>
    input = Input,
    action = ActionStart
}
