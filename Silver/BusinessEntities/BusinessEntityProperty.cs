namespace Silver.BusinessEntities;

// A property of a business entity: its value, its configuration (Mapping), the base-entity property it maps to
// (Base) and the search, sort and UI state the services set at run time.
public class BusinessEntityProperty
{
    public string Name { get; set; }

    public object Value { get; set; }

    public string ValueToString => Convert.ToString(Value) ?? "";

    // The display value of a lookup property.
    public object LookUpValue { get; set; }

    public object UIValue { get; set; }

    public bool PrimaryKey { get; set; }

    public BusinessEntityPropertyMapping Mapping { get; set; } = new();

    public BaseEntityProperty Base { get; set; } = new();

    public string MappingPropertyName => Mapping?.PropertyName;

    public string BaseMappingBaseEntityPropertyName => Base?.Mapping?.BaseEntityPropertyName;

    public string BaseMappingBaseEntityName => Base?.Mapping?.BaseEntityName;

    public bool SearchField { get; set; }

    public bool ReadOnly { get; set; }

    public bool HideFromUI { get; set; }

    public bool AlwaysShowHeader { get; set; }

    // Search state of a search entity: operator, value (Value), range end, the values of "in".
    public string SearchOperator { get; set; }

    public object SearchRangeEndValue { get; set; }

    public object InValues { get; set; }

    public bool RuntimeOrderFieldActive { get; set; }

    public OrderPropertyDefaultSortOrder RuntimeOrderDirection { get; set; }
}
