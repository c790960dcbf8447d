namespace Silver.Models.Layouts;

// The layouts of a solution (its Layouts.json).
public class SilverLayouts
{
    public List<SilverLayout> Layouts { get; set; } = new();
}
