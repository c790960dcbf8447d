namespace Silver.Models.EditModel;

// The data source of a base entity or of one of its properties.
public class Domain
{
    public OleDB OleDB { get; set; }

    public OData OData { get; set; }

    public string GetDomainType()
    {
        if (OleDB != null)
        {
            return nameof(OleDB);
        }

        return OData != null ? nameof(OData) : null;
    }
}
