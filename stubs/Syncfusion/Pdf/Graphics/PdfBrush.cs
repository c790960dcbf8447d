// Stand-in for Syncfusion.Pdf.Graphics.PdfBrush and PdfBrushes (Syncfusion is paid, not served): solid colours as PDFsharp brushes.
using PdfSharp.Drawing;

namespace Syncfusion.Pdf.Graphics;

public class PdfBrush
{
    private readonly XColor color;

    internal PdfBrush(byte red, byte green, byte blue)
    {
        color = XColor.FromArgb(red, green, blue);
    }

    internal XBrush ToXBrush(double opacity) =>
        new XSolidBrush(XColor.FromArgb((int)Math.Round(255 * Math.Clamp(opacity, 0, 1)), color.R, color.G, color.B));

    internal static PdfBrush Black { get; } = new(0, 0, 0);
}

public static class PdfBrushes
{
    /// <summary>
    /// Only DarkGreen exists here, while Syncfusion's PdfBrushes offers many more colours.
    /// </summary>
    public static PdfBrush DarkGreen { get; } = new(0, 100, 0);
}
