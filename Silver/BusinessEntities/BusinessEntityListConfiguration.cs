namespace Silver.BusinessEntities;

// The configuration of a business entity list (its <BusinessEntityList> element).
public class BusinessEntityListConfiguration
{
    public string Name { get; set; }

    public BusinessEntityListBaseConfiguration Base { get; set; } = new();
}
