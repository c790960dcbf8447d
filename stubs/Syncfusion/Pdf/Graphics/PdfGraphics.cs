// Stand-in for Syncfusion.Pdf.Graphics.PdfGraphics (Syncfusion is paid, not served): records drawing, written later with PDFsharp's XGraphics.
using PdfSharp.Drawing;
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Graphics;

/// <summary>
/// Unlike Syncfusion, which writes each drawing call into the page content at once, nothing drawn
/// here reaches the PDF until a document Save or an annotation Add renders it.
/// </summary>
public class PdfGraphics
{
    // Each operation draws on a PDFsharp surface at the given opacity (annotations multiply their own).
    private readonly List<Action<XGraphics, double>> operations = new();

    internal PdfGraphics()
    {
    }

    public void DrawImage(PdfImage image, float x, float y)
    {
        ArgumentNullException.ThrowIfNull(image);
        DrawImage(image, x, y, (float)image.Image.PointWidth, (float)image.Image.PointHeight);
    }

    public void DrawImage(PdfImage image, float x, float y, float width, float height)
    {
        ArgumentNullException.ThrowIfNull(image);
        var picture = image.Image;
        operations.Add((graphics, _) => graphics.DrawImage(picture, x, y, width, height));
    }

    public void DrawString(string s, PdfFont font, PdfBrush brush, RectangleF layoutRectangle, PdfStringFormat format)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(brush);
        var text = s ?? "";
        var xFont = font.ToXFont();
        var alignment = format ?? new PdfStringFormat(PdfTextAlignment.Left, PdfVerticalAlignment.Top);
        operations.Add((graphics, opacity) => TextLayout.Draw(graphics, text, xFont, brush.ToXBrush(opacity), layoutRectangle, alignment));
    }

    internal void Render(XGraphics graphics, double opacity)
    {
        foreach (var operation in operations)
            operation(graphics, opacity);
    }
}
