namespace Silver.BusinessEntities;

public class SilverBusinessEntityListBase
{
    // The number of rows matching the search, regardless of paging.
    public int SelectCount { get; set; }

    // The keys of all rows matching the search.
    public List<string> AllKeyValues { get; set; } = new();
}
