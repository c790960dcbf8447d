namespace Silver.BusinessEntities;

// A business entity: one row of a business controller, with its configured properties.
public interface IBusinessEntity
{
    BusinessEntityConfiguration Configuration { get; }

    BusinessEntityProperties Properties { get; }

    BusinessEntityProperty KeyProperty { get; }

    string DisplayText { get; set; }

    string NavigationUrl { get; set; }

    EditModes EditMode { get; set; }

    BusinessEntityProperty Property(string propertyName);

    bool CreatePermission();

    bool RetrievePermission();

    bool UpdatePermission();

    bool DeletePermission();
}
