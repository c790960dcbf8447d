namespace Silver.BusinessEntities;

// The configuration of a business entity (its <BusinessEntity> element).
public class BusinessEntityConfiguration
{
    public string Name { get; set; }

    public string UiName { get; set; }

    public BusinessEntitySecurity Security { get; set; } = new();
}
