using Silver.Models.Actions;

namespace Silver.BusinessEntities;

// Where a property's value comes from: a "dynamic" template or a method, for the key/identifier and the default.
public class BusinessEntityPropertySource
{
    public string IdentifierType { get; set; }

    public string DynamicIdentifier { get; set; }

    public MethodCallerAction IdentifierMethod { get; set; }

    public string DefaultValueType { get; set; }

    public string DefaultValue { get; set; }

    public MethodCallerAction DefaultValueMethod { get; set; }

    // Also apply the default when an existing entity is loaded.
    public bool DefaultOnLoad { get; set; }

    public bool OnAddNew { get; set; }

    public bool OnUpdate { get; set; }
}
