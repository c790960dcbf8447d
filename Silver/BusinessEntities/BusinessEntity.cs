namespace Silver.BusinessEntities;

// One row of a business entity: its properties with their values and configuration.
public class BusinessEntity : IBusinessEntity
{
    public BusinessEntityConfiguration Configuration { get; set; } = new();

    public BusinessEntityProperties Properties { get; set; } = new();

    public BusinessEntityProperty KeyProperty => Properties.Find(p => p.PrimaryKey);

    public string DisplayText { get; set; }

    public string NavigationUrl { get; set; }

    public EditModes EditMode { get; set; }

    // By name or configured name; column names are not case-sensitive, as in the database.
    public BusinessEntityProperty Property(string propertyName) =>
        Properties.Find(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase)) ??
        Properties.Find(p => string.Equals(p.MappingPropertyName, propertyName, StringComparison.OrdinalIgnoreCase));

    public bool CreatePermission() => Allowed(Configuration.Security.Create);

    public bool RetrievePermission() => Allowed(Configuration.Security.Retrieve);

    public bool UpdatePermission() => Allowed(Configuration.Security.Update);

    public bool DeletePermission() => Allowed(Configuration.Security.Delete);

    // Allowed unless the configuration says "false" or "none".
    private static bool Allowed(string permission) =>
        !string.Equals(permission, "false", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(permission, "none", StringComparison.OrdinalIgnoreCase);
}
