// Stand-in for Syncfusion.Pdf.PdfLoadedPage and its annotation collection (Syncfusion is paid, not served): a page of a PDF opened with PDFsharp.
using PdfSharp.Drawing;
using Syncfusion.Pdf.Interactive;

namespace Syncfusion.Pdf;

public class PdfLoadedPage
{
    internal PdfLoadedPage(PdfSharp.Pdf.PdfPage inner)
    {
        Annotations = new PdfLoadedAnnotationCollection(inner);
    }

    public PdfLoadedAnnotationCollection Annotations { get; }
}

public class PdfLoadedAnnotationCollection
{
    private readonly PdfSharp.Pdf.PdfPage page;
    private readonly List<PdfAnnotation> annotations = new();

    internal PdfLoadedAnnotationCollection(PdfSharp.Pdf.PdfPage page)
    {
        this.page = page;
    }

    public int Count => annotations.Count;

    // The annotation's appearance is stamped into the page content, so every viewer and renderer shows it.
    public int Add(PdfAnnotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        using (var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
        {
            var bounds = annotation.Bounds;
            graphics.TranslateTransform(bounds.X, bounds.Y);
            graphics.IntersectClip(new XRect(0, 0, bounds.Width, bounds.Height));
            annotation.Appearance.Normal.Graphics.Render(graphics, annotation.Opacity);
        }
        annotations.Add(annotation);
        return annotations.Count - 1;
    }
}
