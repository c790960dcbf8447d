namespace Silver.Models.Dashboard.Grid;

// An item placed on a grid layout; the JSON names the item's type.
public class GridBaseItem
{
    public string Title { get; set; }

    public GridItemStyle Style { get; set; }
}

public class GridItemStyle
{
    public string Class { get; set; }
}

// Shows a business entity through a card template.
public class GridBusinessEntityItem : GridBaseItem
{
    public string TemplateId { get; set; }
}

public class GridEmbeddedItem : GridSourceBaseItem
{
    public string Source { get; set; }
}

public class GridSubControllerItem : GridBaseItem
{
    public List<string> SelectedSubControllers { get; set; } = new();
}
