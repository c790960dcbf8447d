namespace Silver.BusinessEntities;

// The base-entity property (table column) a business entity property maps to.
public class BaseEntityProperty
{
    public BaseEntityPropertyMapping Mapping { get; set; } = new();
}
