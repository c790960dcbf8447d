/*
 * Settings of a property's input control, such as read-only, maximum width and height, and
 * quality.
 */
namespace Silver.BusinessEntities;

public class BaseEntityPropertyInputControl
{
    // e.g. "Thumbnail"
    public string ControlType { get; set; }

    public bool ReadOnly { get; set; }

    public int MaxWidth { get; set; }

    public int MaxHeight { get; set; }

    public int Quality { get; set; }
}
