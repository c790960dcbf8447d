// Stand-in for Syncfusion.EJ2.PdfViewer.PdfRenderer (paid, not served): renders PDF pages to SkiaSharp bitmaps with PDFtoImage (PDFium).
using PDFtoImage;
using SkiaSharp;

namespace Syncfusion.EJ2.PdfViewer;

public class PdfRenderer : IDisposable
{
    // Screen resolution: a page of 595 x 842 pt becomes about 793 x 1123 pixels.
    private const int Dpi = 96;
    private byte[] document;

    public void Load(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        document = bytes;
    }

    public SKBitmap ExportAsImage(int pageIndex)
    {
        var pdf = document ?? throw new InvalidOperationException("No PDF document is loaded.");
#pragma warning disable CA1416 // PDFium's natives are served for Linux, Windows and macOS, the platforms this runs on
        return Conversion.ToImage(pdf, pageIndex, null, new RenderOptions(Dpi: Dpi, WithAnnotations: true));
#pragma warning restore CA1416
    }

    public void Dispose()
    {
        document = null;
        GC.SuppressFinalize(this);
    }
}
