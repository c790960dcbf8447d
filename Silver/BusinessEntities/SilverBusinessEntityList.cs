using Silver.Models.EditModel;

namespace Silver.BusinessEntities;

// A page of business entities read with a search entity.
public class SilverBusinessEntityList : List<SilverBusinessEntity>
{
    public BusinessEntityListConfiguration Configuration { get; set; }

    // The totals of the last read.
    public SilverBusinessEntityListBase Base { get; set; } = new();

    // Reads the entities matching the search entity's search values and sort, skipping startRow and reading at most take.
    // The properties with a search operator filter; those marked for runtime order sort, else the key does.
    public Task GetEntitiesAsync(SilverBusinessEntity searchEntity, List<BusinessObjectEditModel> businessObjects,
        int startRow, int take) => Task.Run(() =>
    {
        BusinessEntityStore store = searchEntity.Store;
        List<object> parameters = new();
        string where = string.Join(" AND ", searchEntity.Data.Properties.Where(p => !string.IsNullOrEmpty(p.SearchOperator))
            .Select(p => store.Condition(p, parameters)));
        string key = store.Columns[searchEntity.Data.KeyProperty.Name];
        List<string> order = searchEntity.Data.Properties.Where(p => p.RuntimeOrderFieldActive)
            .Select(p => store.Columns[p.Name] + (p.RuntimeOrderDirection == OrderPropertyDefaultSortOrder.Descending ? " DESC" : " ASC"))
            .Append(key).ToList();
        List<Dictionary<string, object>> rows = BusinessEntityStore.Read(store.ConnectionString,
            store.Select(where, string.Join(", ", order)), parameters.ToArray());

        Base.SelectCount = rows.Count;
        Base.AllKeyValues = rows.Select(row => Convert.ToString(row[key])).ToList();
        Clear();
        AddRange(rows.Skip(startRow).Take(take > 0 ? take : rows.Count).Select(row => new SilverBusinessEntity
        {
            Name = searchEntity.Name, Configuration = searchEntity.Configuration, Store = store, Data = store.Entity(searchEntity.Data, row)
        }));
    });
}
