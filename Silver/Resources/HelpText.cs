namespace Silver.Resources;

// The help texts of the designer; its assembly carries the embedded resources (FontAwesoneIcons.json).
public static class HelpText
{
}
