namespace Silver.BusinessEntities;

// A business entity of a business controller: its configuration and its data (one row).
public class SilverBusinessEntity
{
    public string Name { get; set; }

    public SilverBusinessEntityConfiguration Configuration { get; set; }

    public IBusinessEntity Data { get; set; }

    // Set by Fetch when no row has the key.
    public bool NotFound { get; set; }

    // Reads the row with this key into Data.
    public void Fetch(string key) => throw new NotImplementedException();

    // A new entity of the same configuration whose properties hold search values instead of data.
    public SilverBusinessEntity MakeSearchEntity() => throw new NotImplementedException();
}
