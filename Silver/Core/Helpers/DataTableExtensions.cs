/*
 * Filters a DataTable in memory by a list of search fields. ApplyFilters first checks the columns,
 * then keeps each row for which Matches holds for every field. Matches applies the rule for the
 * field's operator. Compare orders two values by trying numbers, then dates, then booleans, and
 * falls back to case-insensitive text.
 */
using System.Collections;
using System.Data;
using System.Globalization;
using Silver.Models;

namespace Silver.Core.Helpers;

public static class DataTableExtensions
{
    // The rows that meet every search field (AND), in a table of the same columns.
    public static DataTable ApplyFilters(this DataTable table, List<SearchFieldModel> searchFields)
    {
        // Clone copies the schema but no rows, so the result has the same columns and starts
        // empty.
        DataTable result = table.Clone();
        // Fields with a null or blank PropertyName are ignored; a null or empty list means no
        // conditions, and since All() is then true, every row is kept.
        List<SearchFieldModel> fields = searchFields?.Where(field => !string.IsNullOrWhiteSpace(field?.PropertyName)).ToList() ?? new();
        foreach (SearchFieldModel field in fields)
        {
            // Every column is checked before any row is read, so a bad field name throws instead
            // of returning a partial result.
            if (!table.Columns.Contains(field.PropertyName))
            {
                throw new InvalidOperationException($"DataTable column '{field.PropertyName}' does not exist.");
            }
        }

        foreach (DataRow row in table.Rows)
        {
            if (fields.All(field => Matches(row[field.PropertyName], field)))
            {
                result.ImportRow(row);
            }
        }

        return result;
    }

    private static bool Matches(object cell, SearchFieldModel field)
    {
        // A date value takes precedence over the plain value when both are set.
        object value = field.ValueDate ?? field.Value;
        object valueEnd = field.ValueEndDate ?? field.ValueEnd;
        bool isNull = cell == null || cell == DBNull.Value;
        string text = isNull ? null : Convert.ToString(cell, CultureInfo.InvariantCulture);
        // A null value becomes an empty operand, so CONTAINS with no value matches every non-null
        // cell.
        string operand = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        // Operators are trimmed and upper-cased, and a null operator means EQ; the operators in
        // this switch handle null cells themselves.
        switch ((field.Operator ?? "EQ").Trim().ToUpperInvariant())
        {
            case "ISNULL":
                // An empty string counts as null here, so "" passes ISNULL and fails ISNOTNULL.
                return isNull || text.Length == 0;
            case "ISNOTNULL":
                return !isNull && text.Length > 0;
            case "CONTAINS":
                return !isNull && text.Contains(operand, StringComparison.OrdinalIgnoreCase);
            case "NOTCONTAINS":
                return isNull || !text.Contains(operand, StringComparison.OrdinalIgnoreCase);
            case "STARTSWITH":
                return !isNull && text.StartsWith(operand, StringComparison.OrdinalIgnoreCase);
            case "ENDSWITH":
                return !isNull && text.EndsWith(operand, StringComparison.OrdinalIgnoreCase);
            case "IN":
                // A list value is used as it is; a string is split on commas and semicolons
                // without trimming, e.g. "1,2;3" gives three items, and each is compared with the
                // cell.
                IEnumerable values = value is IEnumerable list and not string ? list : operand.Split(',', ';');
                return !isNull && values.Cast<object>().Any(item => Compare(cell, item) == 0);
            case "BETWEEN":
                // Both ends are inclusive: with 1 and 10, the cells 1 and 10 match.
                return !isNull && Compare(cell, value) >= 0 && Compare(cell, valueEnd) <= 0;
            case "NOTBETWEEN":
                return isNull || Compare(cell, value) < 0 || Compare(cell, valueEnd) > 0;
            case "NE":
                // For a null cell, NE holds only when the value is not null.
                return isNull ? value != null : Compare(cell, value) != 0;
        }

        // Every remaining operator fails on a null cell, including EQ with a null value.
        if (isNull)
        {
            return false;
        }

        int comparison = Compare(cell, value);
        // An unknown operator throws NotSupportedException only for a non-null cell, because null
        // cells have already returned.
        return (field.Operator ?? "EQ").Trim().ToUpperInvariant() switch
        {
            "EQ" or "=" => comparison == 0,
            "GT" => comparison > 0,
            "GE" => comparison >= 0,
            "LT" => comparison < 0,
            "LE" => comparison <= 0,
            _ => throw new NotSupportedException($"Search operator '{field.Operator}' is not supported.")
        };
    }

    // Numbers and dates compare by value, everything else as text (ignoring case).
    private static int Compare(object cell, object value)
    {
        string left = Convert.ToString(cell, CultureInfo.InvariantCulture) ?? "";
        string right = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        // Numeric text compares by value even in string columns, so "10" is greater than "9" and
        // "1.50" equals "1.5".
        if (decimal.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal leftNumber)
            && decimal.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal rightNumber))
        {
            return leftNumber.CompareTo(rightNumber);
        }

        // Tried only when a side is a date and both texts parse as dates; otherwise the comparison
        // falls through.
        if (cell is DateTime or DateTimeOffset || value is DateTime)
        {
            if (DateTime.TryParse(left, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime leftDate)
                && DateTime.TryParse(right, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime rightDate))
            {
                return leftDate.CompareTo(rightDate);
            }
        }

        if (cell is bool || value is bool)
        {
            // Boolean text parses in any case, so a cell of true and a value "TRUE" compare equal;
            // false sorts before true.
            if (bool.TryParse(left, out bool leftBool) && bool.TryParse(right, out bool rightBool))
            {
                return leftBool.CompareTo(rightBool);
            }
        }

        // The fallback compares ordinally and ignores case, so "abc" equals "ABC".
        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
