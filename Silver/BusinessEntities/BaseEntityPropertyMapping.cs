namespace Silver.BusinessEntities;

public class BaseEntityPropertyMapping
{
    public string BaseEntityName { get; set; }

    public string BaseEntityPropertyName { get; set; }

    // The column's data type, e.g. "int", "nvarchar", "uniqueidentifier".
    public string DataType { get; set; }

    // The property whose value this one is made from, e.g. the image a thumbnail is made of.
    public string DataStorage { get; set; }

    public bool TreatAsBoolean { get; set; }

    public BaseEntityPropertyInputControl InputControl { get; set; } = new();
}
