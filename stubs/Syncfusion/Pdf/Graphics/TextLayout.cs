// Stand-in for Syncfusion's text layout (Syncfusion is paid, not served): word wrap and alignment inside a rectangle, drawn with PDFsharp.
using PdfSharp.Drawing;
using Syncfusion.Drawing;

namespace Syncfusion.Pdf.Graphics;

internal static class TextLayout
{
    // A width or height of 0 means unbounded, as in Syncfusion's layout rectangles.
    public static void Draw(XGraphics graphics, string text, XFont font, XBrush brush, RectangleF bounds, PdfStringFormat format)
    {
        var lines = Wrap(graphics, text, font, bounds.Width);
        var lineHeight = font.GetHeight();
        var y = (double)bounds.Y;
        if (bounds.Height > 0)
        {
            var free = bounds.Height - lines.Count * lineHeight;
            if (format.LineAlignment == PdfVerticalAlignment.Middle)
                y += free / 2;
            else if (format.LineAlignment == PdfVerticalAlignment.Bottom)
                y += free;
        }
        foreach (var line in lines)
        {
            if (bounds.Height > 0 && y + lineHeight > bounds.Y + bounds.Height + 0.01)
                break;
            var x = (double)bounds.X;
            if (bounds.Width > 0)
            {
                var width = graphics.MeasureString(line, font).Width;
                // Justify falls through to left alignment here, while Syncfusion spreads each
                // justified line to the full width.
                if (format.Alignment == PdfTextAlignment.Center)
                    x += (bounds.Width - width) / 2;
                else if (format.Alignment == PdfTextAlignment.Right)
                    x += bounds.Width - width;
            }
            if (line.Length > 0)
                graphics.DrawString(line, font, brush, x, y, XStringFormats.TopLeft);
            y += lineHeight;
        }
    }

    public static List<string> Wrap(XGraphics graphics, string text, XFont font, double width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (width <= 0 || graphics.MeasureString(paragraph, font).Width <= width)
            {
                lines.Add(paragraph);
                continue;
            }
            var current = "";
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (graphics.MeasureString(candidate, font).Width <= width)
                {
                    current = candidate;
                    continue;
                }
                if (current.Length > 0)
                    lines.Add(current);
                current = word;
                // A word longer than the line is broken between characters.
                while (current.Length > 1 && graphics.MeasureString(current, font).Width > width)
                {
                    var fit = current.Length - 1;
                    while (fit > 1 && graphics.MeasureString(current[..fit], font).Width > width)
                        fit--;
                    lines.Add(current[..fit]);
                    current = current[fit..];
                }
            }
            lines.Add(current);
        }
        return lines;
    }
}
