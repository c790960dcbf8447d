// Stand-in for Syncfusion.Pdf.PdfPageSettings and PdfPageOrientation (Syncfusion is paid, not served): A4 pages, 40 pt margins unless set.
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf;

public class PdfPageSettings
{
    public PdfMargins Margins { get; set; } = new() { Left = 40, Top = 40, Right = 40, Bottom = 40 };

    public PdfPageOrientation Orientation { get; set; } = PdfPageOrientation.Portrait;

    // A4 in points.
    internal SizeF Size { get; set; } = new(595, 842);
}

public enum PdfPageOrientation
{
    Portrait,
    Landscape
}
