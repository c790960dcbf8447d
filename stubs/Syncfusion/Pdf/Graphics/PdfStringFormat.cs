// Stand-in for Syncfusion.Pdf.Graphics.PdfStringFormat, PdfTextAlignment and PdfVerticalAlignment (Syncfusion is paid, not served).
namespace Syncfusion.Pdf.Graphics;

public class PdfStringFormat
{
    public PdfStringFormat(PdfTextAlignment alignment, PdfVerticalAlignment lineAlignment)
    {
        Alignment = alignment;
        LineAlignment = lineAlignment;
    }

    public PdfTextAlignment Alignment { get; set; }

    public PdfVerticalAlignment LineAlignment { get; set; }
}

public enum PdfTextAlignment
{
    Left,
    Center,
    Right,
    /// <summary>
    /// This stub's TextLayout draws Justify as Left, unlike Syncfusion.
    /// </summary>
    Justify
}

public enum PdfVerticalAlignment
{
    Top,
    Middle,
    Bottom
}
