// Stand-in for Syncfusion.Pdf.Graphics.PdfMargins (Syncfusion is paid, not served).
namespace Syncfusion.Pdf.Graphics;

public class PdfMargins
{
    public float Left { get; set; }

    public float Top { get; set; }

    public float Right { get; set; }

    public float Bottom { get; set; }

    internal PdfMargins Copy() => (PdfMargins)MemberwiseClone();
}
