namespace Silver.Models;

public class SortFieldsModel
{
    // The property sorted on.
    public string Name { get; set; }

    // "ascending" or "descending".
    public string Direction { get; set; }
}
