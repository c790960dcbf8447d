using Silver.Models.EditModel.Lookup;

namespace Silver.Configuration;

// The configuration of a lookup (its <LookUp> element).
public class LookUpConfiguration
{
    public string Name { get; set; }

    public LookupType LookupType { get; set; }

    public LookUpDomainBase LookUpDomainBase { get; set; } = new();
}
