namespace Silver.BusinessEntities;

// A business entity of a business controller: its configuration and its data (one row).
public class SilverBusinessEntity
{
    public string Name { get; set; }

    public SilverBusinessEntityConfiguration Configuration { get; set; }

    public IBusinessEntity Data { get; set; }

    // Set by Fetch when no row has the key.
    public bool NotFound { get; set; }

    // Where the entity's rows are kept.
    [System.Xml.Serialization.XmlIgnore, Newtonsoft.Json.JsonIgnore]
    public BusinessEntityStore Store { get; set; }

    // Reads the row with this key into Data.
    public void Fetch(string key)
    {
        List<Dictionary<string, object>> rows = BusinessEntityStore.Read(Store.ConnectionString,
            Store.Select(Store.Columns[Data.KeyProperty.Name] + " = ?", ""), key);
        NotFound = rows.Count == 0;
        if (!NotFound)
        {
            Data = Store.Entity(Data, rows[0]);
        }
    }

    // A new entity of the same configuration whose properties hold search values instead of data.
    public SilverBusinessEntity MakeSearchEntity() =>
        new() { Name = Name, Configuration = Configuration, Store = Store, Data = Store.NewEntity(Data) };
}
