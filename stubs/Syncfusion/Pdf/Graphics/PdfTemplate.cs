// Stand-in for Syncfusion.Pdf.Graphics.PdfTemplate (Syncfusion is paid, not served): a drawing surface reused on pages.
namespace Syncfusion.Pdf.Graphics;

public class PdfTemplate
{
    internal PdfTemplate()
    {
    }

    public PdfGraphics Graphics { get; } = new();
}
