namespace Silver.Models.Actions.Compact;

// A list of groups is OR-ed; the conditions of one group are AND-ed.
public class ActionCompactConditionGroupSpecification
{
    public List<ActionCompactConditionSpecification> All { get; set; } = new();
}

public class ActionCompactConditionSpecification
{
    public string Name { get; set; }

    public ActionCompactParameterSpecification Left { get; set; }

    public ActionCompactConditionOperator Operator { get; set; }

    public ActionCompactParameterSpecification Right { get; set; }

    public ActionCompactConditionDataType DataType { get; set; }

    public string BasementDomain { get; set; }

    public string BasementDomainIdentifier { get; set; }
}
