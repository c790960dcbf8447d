/*
 * Search settings of a property: whether it is a search field, fixed or by method, plus its
 * boolean default and its default operator, value and range end.
 */
using Silver.Models.Actions;

namespace Silver.BusinessEntities;

public class BusinessEntityPropertySearch
{
    public bool SearchField { get; set; }

    public MethodCallerAction SearchFieldMethod { get; set; }

    public SearchPropertyBooleanDefaultValue BooleanDefaultValue { get; set; }

    // Evaluated by the value evaluator ("Constant:...", "BasementCall:...").
    public string DefaultSearchValue { get; set; }

    public string DefaultSearchOperator { get; set; }

    public string DefaultSearchRangeEndValue { get; set; }
}
