using Silver.Models.EditModel.CopyAction;

namespace Silver.Configuration;

// One condition, with the values it compares: Value (the property side) and CompareValue.
public class ConstraintBase
{
    public ConstraintBase()
    {
    }

    public ConstraintBase(ConstraintEditModel constraint)
    {
        PropertyName = constraint.PropertyName;
        Operator = constraint.Operator;
        DataType = constraint.DataType;
        Value = constraint.PropertyParameter?.Value;
        CompareValue = constraint.PropertyValueParameter?.Value;
    }

    public string PropertyName { get; set; }

    // "EQ", "NE", "GT", "GE", "LT", "LE", "Contains", "NotContains", "StartsWith", "EndsWith", "IsNull", "IsNotNull"
    public string Operator { get; set; }

    public string DataType { get; set; }

    // Without a value, the entity's property PropertyName is compared.
    public string Value { get; set; }

    public string CompareValue { get; set; }
}
