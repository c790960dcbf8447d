namespace Silver.Models.ViewModels;

// The Font Awesome icons the browser offers, read from the FontAwesoneIcons.json resource.
public class FontAwesomeIcons
{
}
