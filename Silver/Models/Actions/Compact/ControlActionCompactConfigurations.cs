/*
 * Configurations for control-flow nodes. If and WhileLoop hold condition groups plus labels for
 * their two exits. Loop holds a type and a target alias with body and exit labels, and loop
 * control holds a loop name. Alert and confirm keep titles and messages as parameters with button
 * styles. The method caller maps arguments and return values, and return lists named values.
 */
namespace Silver.Models.Actions.Compact;

public class IfActionCompactConfiguration
{
    /// <summary>
    /// A list of condition groups, not of single conditions; it starts empty, so a new
    /// configuration holds no conditions.
    /// </summary>
    public List<ActionCompactConditionGroupSpecification> Any { get; set; } = new();

    public string TrueLabel { get; set; }

    public string FalseLabel { get; set; }
}

public class WhileLoopActionCompactConfiguration
{
    public List<ActionCompactConditionGroupSpecification> Any { get; set; } = new();

    public string BodyLabel { get; set; }

    public string ExitLabel { get; set; }
}

public class LoopActionCompactConfiguration
{
    /// <summary>
    /// A free string here, not an enum, so any value passes through unchanged.
    /// </summary>
    public string Type { get; set; }

    public string TargetAlias { get; set; }

    public string BodyLabel { get; set; }

    public string ExitLabel { get; set; }
}

// breakLoop and continueLoop: the name of the loop action they act on.
public class LoopControlActionCompactConfiguration
{
    public string LoopName { get; set; }
}

public class AlertActionCompactConfiguration
{
    public ActionCompactParameterSpecification Title { get; set; }

    public ActionCompactParameterSpecification Message { get; set; }

    public ActionCompactButtonStyle ConfirmButton { get; set; }
}

public class ConfirmActionCompactConfiguration
{
    public ActionCompactParameterSpecification Title { get; set; }

    public ActionCompactParameterSpecification Message { get; set; }

    public string ConfirmLabel { get; set; }

    public ActionCompactButtonStyle ConfirmButton { get; set; }

    public string DiscardLabel { get; set; }

    public ActionCompactButtonStyle DiscardButton { get; set; }
}

public class MethodCallerActionCompactConfiguration
{
    public string MethodId { get; set; }

    public string MethodName { get; set; }

    public bool IsActive { get; set; }

    public bool WaitForCompletion { get; set; }

    /// <summary>
    /// Each argument carries its own type and entity name beside the parameter that supplies its
    /// value.
    /// </summary>
    public List<MethodArgumentCompactSpecification> RequiredParameters { get; set; } = new();

    public List<MethodReturnCompactSpecification> ReturnParameters { get; set; } = new();

    // Name of the selected return value when more than one could be the result.
    public string Result { get; set; }

    public bool PreSetupBreakpoint { get; set; }

    public bool PostSetupBreakpoint { get; set; }

    public bool CancelOnError { get; set; }
}

public class MethodArgumentCompactSpecification
{
    public string Name { get; set; }

    /// <summary>
    /// Not nullable, unlike the type of an output mapping, so an unset type reads as the enum's
    /// default member.
    /// </summary>
    public ActionVariableTypes Type { get; set; }

    public string BusinessEntityName { get; set; }

    public bool IsRequired { get; set; }

    public ActionCompactParameterSpecification Parameter { get; set; }
}

public class MethodReturnCompactSpecification
{
    public string Name { get; set; }

    /// <summary>
    /// Kept separate from Name, so a return value can be stored under a different name from the one
    /// the method declares.
    /// </summary>
    public string LocalName { get; set; }

    public ActionVariableTypes Type { get; set; }

    public string BusinessEntityName { get; set; }

    public bool IsRequired { get; set; }
}

public class ReturnActionCompactConfiguration
{
    public List<ReturnValueCompactSpecification> Values { get; set; } = new();
}

public class ReturnValueCompactSpecification
{
    public string Name { get; set; }

    public ActionVariableTypes Type { get; set; }

    public string BusinessEntityName { get; set; }

    public bool Required { get; set; }

    /// <summary>
    /// The value to hand back, in the same parameter form used for arguments.
    /// </summary>
    public ActionCompactParameterSpecification Value { get; set; }
}
