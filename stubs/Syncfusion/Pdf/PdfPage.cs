// Stand-in for Syncfusion.Pdf.PdfPage (Syncfusion is paid, not served): a PDFsharp page whose graphics start inside the margins.
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf;

public class PdfPage
{
    private readonly SizeF size;

    internal PdfPage(PdfSharp.Pdf.PdfPage inner, SizeF size, PdfMargins margins)
    {
        Inner = inner;
        this.size = size;
        Margins = margins;
        Graphics = new PdfGraphics();
    }

    public PdfGraphics Graphics { get; }

    public SizeF GetClientSize() =>
        new(Math.Max(0, size.Width - Margins.Left - Margins.Right), Math.Max(0, size.Height - Margins.Top - Margins.Bottom));

    internal PdfSharp.Pdf.PdfPage Inner { get; }

    internal PdfMargins Margins { get; }
}
