using Silver.Models.EditModel;

namespace Silver.BusinessEntities;

// A page of business entities read with a search entity.
public class SilverBusinessEntityList : List<SilverBusinessEntity>
{
    public BusinessEntityListConfiguration Configuration { get; set; }

    // The totals of the last read.
    public SilverBusinessEntityListBase Base { get; set; } = new();

    // Reads the entities matching the search entity's search values and sort, skipping startRow and reading at most take.
    public Task GetEntitiesAsync(SilverBusinessEntity searchEntity, List<BusinessObjectEditModel> businessObjects,
        int startRow, int take) => throw new NotImplementedException();
}
