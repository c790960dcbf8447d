/*
 * Describes an action flow as a nested tree. A specification holds a version, a scope and a root
 * node. Each node carries a type, a name and a description, plus one configuration property for
 * every action kind. It also holds output mappings, a Next node and a set of named branch nodes,
 * so the whole flow hangs off Root through Next and Branches. Parameters keep a string value
 * beside optional int, double and date values, and button styles and sizings are small leaf types
 * shared by many configurations.
 */
using Silver.Models.SilverModels;

namespace Silver.Models.Actions.Compact;

public class ActionCompactSpecification
{
    public int Version { get; set; }

    public ActionCompactSpecificationScope Scope { get; set; }

    /// <summary>
    /// The entry node of the tree; every other node is reached from it through Next or Branches.
    /// </summary>
    public ActionCompactNodeSpecification Root { get; set; }
}

// Exactly one typed configuration is set, the one matching Type.
public class ActionCompactNodeSpecification
{
    public ActionCompactNodeType Type { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public UserActionCompactConfiguration User { get; set; }

    public EventActionCompactConfiguration Event { get; set; }

    public MethodActionCompactConfiguration Method { get; set; }

    public BackgroundActionCompactConfiguration Background { get; set; }

    public InputActionCompactConfiguration Input { get; set; }

    public SetVariableActionCompactConfiguration SetVariable { get; set; }

    public IfActionCompactConfiguration If { get; set; }

    public WhileLoopActionCompactConfiguration WhileLoop { get; set; }

    public LoopActionCompactConfiguration Loop { get; set; }

    public LoopControlActionCompactConfiguration BreakLoop { get; set; }

    public LoopControlActionCompactConfiguration ContinueLoop { get; set; }

    public AlertActionCompactConfiguration Alert { get; set; }

    public ConfirmActionCompactConfiguration Confirm { get; set; }

    public MethodCallerActionCompactConfiguration MethodCaller { get; set; }

    public ReturnActionCompactConfiguration Return { get; set; }

    public GetEntityActionCompactConfiguration GetEntity { get; set; }

    public GetEntityListActionCompactConfiguration GetEntityList { get; set; }

    public GetLookupActionCompactConfiguration GetLookup { get; set; }

    public CreateEntityActionCompactConfiguration CreateEntity { get; set; }

    public UpdateEntityActionCompactConfiguration UpdateEntity { get; set; }

    public UpdateEntityListActionCompactConfiguration UpdateEntityList { get; set; }

    public UpdateEntityFormActionCompactConfiguration UpdateEntityForm { get; set; }

    public DeleteEntityActionCompactConfiguration DeleteEntity { get; set; }

    public DeleteEntityListActionCompactConfiguration DeleteEntityList { get; set; }

    public CreateEntityFormActionCompactConfiguration CreateEntityForm { get; set; }

    public LoadFileActionCompactConfiguration LoadFile { get; set; }

    public SaveFileActionCompactConfiguration SaveFile { get; set; }

    public DownloadActionCompactConfiguration Download { get; set; }

    public DataParserActionCompactConfiguration DataParser { get; set; }

    public ConvertorActionCompactConfiguration Convertor { get; set; }

    public ExportActionCompactConfiguration Export { get; set; }

    public ToastActionCompactConfiguration Toast { get; set; }

    public NavigationActionCompactConfiguration Navigation { get; set; }

    public DelayActionCompactConfiguration Delay { get; set; }

    public ReloadActionCompactConfiguration Reload { get; set; }

    public LoadingActionCompactConfiguration Loading { get; set; }

    public SendMailActionCompactConfiguration SendMail { get; set; }

    public RefreshActionCompactConfiguration Refresh { get; set; }

    public WebServiceActionCompactConfiguration WebService { get; set; }

    /// <summary>
    /// Starts as an empty list, so a new node has no outputs rather than a null list, while the
    /// typed configuration properties above start as null.
    /// </summary>
    public List<ActionCompactOutputSpecification> Outputs { get; set; } = new();

    /// <summary>
    /// Holds the following node object itself rather than an id, so a chain of nodes nests one
    /// level deeper for each step.
    /// </summary>
    public ActionCompactNodeSpecification Next { get; set; }

    /// <summary>
    /// Keys are compared ordinally, so iteration order is fixed and does not depend on culture, and
    /// keys that differ only in case are separate branches.
    /// </summary>
    public SortedDictionary<string, ActionCompactNodeSpecification> Branches { get; set; } = new(StringComparer.Ordinal);
}

public class ActionCompactOutputSpecification
{
    public string Source { get; set; }

    public string Alias { get; set; }

    /// <summary>
    /// Nullable, so an output can leave its type unset instead of taking the enum's default member.
    /// </summary>
    public ActionVariableTypes? Type { get; set; }

    public ActionCompactOutputScope Scope { get; set; }
}

public class ActionCompactParameterSpecification
{
    public string Name { get; set; }

    public string Alias { get; set; }

    public SilverParameterType ParameterType { get; set; }

    // The serializer overrides this member to omit only null, so an empty value is kept.
    public string Value { get; set; }

    /// <summary>
    /// The typed values are nullable so each can be absent; any mix of them and Value can be set at
    /// once.
    /// </summary>
    public int? IntValue { get; set; }

    public double? DoubleValue { get; set; }

    public DateTime? DateTimeValue { get; set; }
}

public class ActionCompactButtonStyle
{
    public string Text { get; set; }

    public string Icon { get; set; }

    public string CssClass { get; set; }

    public bool IconFirst { get; set; }

    public bool IconOnly { get; set; }
}

public class ActionCompactSizing
{
    /// <summary>
    /// A number paired with a free-text unit string; the unit is not checked here.
    /// </summary>
    public double Value { get; set; }

    public string Unit { get; set; }
}
