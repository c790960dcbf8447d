/*
 * Decides whether a business entity meets a list of constraints, all of which must hold. Each
 * constraint takes its left side from its own Value or, failing that, from the entity's named
 * property as text. The text operators work on the raw strings, while the comparison operators
 * first convert both sides to the constraint's data type.
 */
using System.Globalization;
using Silver.Configuration;

namespace Silver.BusinessEntities;

// Checks that an entity meets every constraint (AND).
public class ConstraintEvaluator
{
    private readonly List<ConstraintBase> constraints;

    public ConstraintEvaluator(List<ConstraintBase> constraints)
    {
        // A null list counts as empty, so Evaluate then returns true for any entity.
        this.constraints = constraints ?? new();
    }

    public bool Evaluate(IBusinessEntity businessEntity) => constraints.All(constraint => Evaluate(constraint, businessEntity));

    private static bool Evaluate(ConstraintBase constraint, IBusinessEntity businessEntity)
    {
        string left = constraint.Value;
        // Only a null Value falls back to the property, and an empty Value is compared as it is. A
        // missing entity or property leaves left null.
        if (left == null && !string.IsNullOrEmpty(constraint.PropertyName))
        {
            left = businessEntity?.Property(constraint.PropertyName)?.ValueToString;
        }

        string right = constraint.CompareValue;
        switch (constraint.Operator)
        {
            case "IsNull":
                return string.IsNullOrEmpty(left);
            case "IsNotNull":
                return !string.IsNullOrEmpty(left);
            case "Contains":
                return (left ?? "").Contains(right ?? "");
            case "NotContains":
                return !(left ?? "").Contains(right ?? "");
            case "StartsWith":
                return (left ?? "").StartsWith(right ?? "");
            case "EndsWith":
                return (left ?? "").EndsWith(right ?? "");
        }

        // The data type changes the result: as int, "5" LT "10" holds, while as text "10" sorts
        // first. A value that does not parse throws.
        IComparable first = Convert(left, constraint.DataType);
        IComparable second = Convert(right, constraint.DataType);
        // Null sorts below any value and equals null. With first null and second 5 this gives 0 -
        // 1 = -1, so LT holds and EQ fails.
        int comparison = first == null || second == null
            ? (first == null ? 0 : 1) - (second == null ? 0 : 1)
            : first.CompareTo(second);
        // Operator names must match exactly, so "eq" throws here, as does an operator of neither
        // set.
        return constraint.Operator switch
        {
            "EQ" => comparison == 0,
            "NE" => comparison != 0,
            "GT" => comparison > 0,
            "GE" => comparison >= 0,
            "LT" => comparison < 0,
            "LE" => comparison <= 0,
            _ => throw new InvalidOperationException($"Operator '{constraint.Operator}' is not supported.")
        };
    }

    // The value in the constraint's data type ("int", "float", "boolean", "datetime", "date", "time", "guid"; else text).
    private static IComparable Convert(string value, string dataType)
    {
        if (value == null)
        {
            return null;
        }

        CultureInfo culture = CultureInfo.InvariantCulture;
        return dataType switch
        {
            "int" => int.Parse(value, culture),
            "float" => double.Parse(value, culture),
            "boolean" => value.Trim().ToLowerInvariant() is "true" or "1",
            "datetime" => DateTime.Parse(value, culture),
            "date" => DateTime.Parse(value, culture).Date,
            "time" => TimeSpan.Parse(value, culture),
            "guid" => Guid.Parse(value),
            _ => value
        };
    }
}
