namespace Silver.Models.Enums;

// Where an image scaled to fit a canvas sits on it; None returns the scaled image without the canvas around it.
public enum ImageCompressPositioning
{
    None,
    TopLeft,
    Center,
    BottomRight
}
