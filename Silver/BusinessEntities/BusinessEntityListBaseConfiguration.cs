namespace Silver.BusinessEntities;

public class BusinessEntityListBaseConfiguration
{
    // Template of the link of each row.
    public string NavigationUrl { get; set; }
}
