/*
 * Configurations for nodes that start a flow: user, event, method and background. Each has an AI
 * summary string and a Published flag. User actions add a display label, a button, and visibility
 * and enabled availability, each with an optional condition group and method caller. Methods
 * declare parameter and return contracts and caching settings. Background actions set a worker, a
 * recurrence, start and end times and a try count.
 */
namespace Silver.Models.Actions.Compact;

public class UserActionCompactConfiguration
{
    public string AiSummary { get; set; }

    public string Target { get; set; }

    public bool Published { get; set; }

    public ActionCompactParameterSpecification DisplayLabel { get; set; }

    public ActionCompactButtonStyle Button { get; set; }

    public bool AllowBulk { get; set; }

    public bool AllowCancel { get; set; }

    public string RunType { get; set; }

    public ActionCompactAvailability Visibility { get; set; }

    /// <summary>
    /// Visibility and enabling each have an availability setting, a single condition group and a
    /// method-caller block.
    /// </summary>
    public ActionCompactConditionGroupSpecification VisibleWhen { get; set; }

    public MethodCallerActionCompactConfiguration VisibilityMethod { get; set; }

    public ActionCompactAvailability Enabled { get; set; }

    public ActionCompactConditionGroupSpecification EnabledWhen { get; set; }

    public MethodCallerActionCompactConfiguration EnableMethod { get; set; }
}

public class EventActionCompactConfiguration
{
    public string AiSummary { get; set; }

    public string Group { get; set; }

    public string Target { get; set; }

    public string EventType { get; set; }

    public bool Published { get; set; }

    /// <summary>
    /// A list of condition groups, as in the If configuration.
    /// </summary>
    public List<ActionCompactConditionGroupSpecification> Any { get; set; } = new();
}

public class MethodActionCompactConfiguration
{
    public string AiSummary { get; set; }

    public string Group { get; set; }

    public bool Published { get; set; }

    public bool UserInteractive { get; set; }

    public bool EnableCache { get; set; }

    public CachingType CachingType { get; set; }

    /// <summary>
    /// A TimeSpan, so a value such as 00:05:00 means five minutes.
    /// </summary>
    public TimeSpan CacheTime { get; set; }

    /// <summary>
    /// Parameters and Returns use the same contract type, each with an optional default value.
    /// </summary>
    public List<ActionVariableContractCompactSpecification> Parameters { get; set; } = new();

    public List<ActionVariableContractCompactSpecification> Returns { get; set; } = new();
}

// A method input or return value.
public class ActionVariableContractCompactSpecification
{
    public string Name { get; set; }

    public string Description { get; set; }

    public ActionVariableTypes Type { get; set; }

    public string BusinessEntityName { get; set; }

    public string FileType { get; set; }

    public bool Required { get; set; }

    public ActionCompactParameterSpecification DefaultValue { get; set; }
}

public class BackgroundActionCompactConfiguration
{
    public string AiSummary { get; set; }

    public string Group { get; set; }

    public bool Published { get; set; }

    public string UserId { get; set; }

    public string WorkerType { get; set; }

    public string RecurrentType { get; set; }

    public int RecurrentValue { get; set; }

    /// <summary>
    /// Both times are nullable, so either end of the schedule can be left open.
    /// </summary>
    public DateTime? StartAt { get; set; }

    public DateTime? EndAt { get; set; }

    public int NumberOfTries { get; set; }
}
