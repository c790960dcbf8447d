namespace Silver.Models.EditModel;

// One node of a dependency tree: a component and the components it needs.
public class SilverDependencyEditModel
{
    public BaseComponentEditModel Model { get; set; }

    public string Name { get; set; }

    public string Type { get; set; }

    public string Description { get; set; }

    public List<SilverDependencyEditModel> Dependencies { get; set; } = new();
}
