/*
 * Holds one filter condition as three strings: a column name, a value and an operator; the
 * parameterless constructor leaves all three null.
 */
namespace Silver.Configuration;

// A condition on a lookup column.
public class SilverLookUpFilter
{
    public SilverLookUpFilter()
    {
    }

    public SilverLookUpFilter(string propertyName, string value, string @operator)
    {
        PropertyName = propertyName;
        Value = value;
        Operator = @operator;
    }

    public string PropertyName { get; set; }

    public string Value { get; set; }

    public string Operator { get; set; }
}
