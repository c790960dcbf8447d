namespace Silver.Models.SilverMenus;

// The dynamic menus of a solution (the SilverDynamicMenus node of its building file).
public class SilverDynamicMenus
{
    public List<SilverDynamicMenu> Menus { get; set; } = new();
}
