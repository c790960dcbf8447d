// Stand-in for Syncfusion.Pdf.Interactive.PdfAnnotation, PdfWatermarkAnnotation and PdfAppearance (Syncfusion is paid, not served).
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf.Interactive;

public abstract class PdfAnnotation
{
    private float opacity = 1;

    protected PdfAnnotation(RectangleF bounds)
    {
        Bounds = bounds;
    }

    public RectangleF Bounds { get; set; }

    public float Opacity
    {
        get => opacity;
        set => opacity = value is >= 0 and <= 1 ? value : throw new ArgumentOutOfRangeException(nameof(Opacity), "Opacity must lie between 0 and 1.");
    }

    public PdfAppearance Appearance { get; } = new();
}

public class PdfWatermarkAnnotation : PdfAnnotation
{
    public PdfWatermarkAnnotation(RectangleF rectangle) : base(rectangle)
    {
    }
}

public class PdfAppearance
{
    internal PdfAppearance()
    {
    }

    public PdfTemplate Normal { get; } = new();
}
