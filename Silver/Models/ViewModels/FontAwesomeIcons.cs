namespace Silver.Models.ViewModels;

// The Font Awesome icons the browser offers, read from the FontAwesoneIcons.json resource.
public class FontAwesomeIcons
{
    // The CSS classes of each icon, e.g. "fa-solid fa-house".
    public List<string> Icons { get; set; } = new();
}
