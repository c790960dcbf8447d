using Silver.Models.Actions;

namespace Silver.BusinessEntities;

// The configuration of a business entity property.
public class BusinessEntityPropertyMapping
{
    public string PropertyName { get; set; }

    // "int", "float", "boolean", "date", "time", "datetime", "string", ...
    public string DataType { get; set; }

    public bool HideFromUI { get; set; }

    public MethodCallerAction HideFromUIMethod { get; set; }

    public BusinessEntityPropertySearch Search { get; set; } = new();

    public BusinessEntityPropertyInput Input { get; set; } = new();

    public BusinessEntityPropertyLabel Label { get; set; } = new();

    // Where the value comes from on add, update and load; null when the property has no source.
    public BusinessEntityPropertySource Source { get; set; }
}
