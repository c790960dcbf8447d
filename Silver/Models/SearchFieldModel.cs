namespace Silver.Models;

// A search condition on a property of a business entity list.
public class SearchFieldModel
{
    public string PropertyName { get; set; }

    // "EQ", "NE", "GT", "GE", "LT", "LE", "Between", "NotBetween", "In", "IsNull", ...
    public string Operator { get; set; }

    // A list for "In".
    public object Value { get; set; }

    // The end of the range for "Between" and "NotBetween".
    public object ValueEnd { get; set; }

    // Date values take the place of Value and ValueEnd when set.
    public DateTime? ValueDate { get; set; }

    public DateTime? ValueEndDate { get; set; }
}
