// Stand-in for Syncfusion.Pdf.Graphics.PdfImage and PdfBitmap (Syncfusion is paid, not served): an image PDFsharp embeds; formats PDFsharp does not read are re-encoded as PNG with SkiaSharp.
using PdfSharp.Drawing;
using SkiaSharp;

namespace Syncfusion.Pdf.Graphics;

public abstract class PdfImage
{
    public int Width => Image.PixelWidth;

    public int Height => Image.PixelHeight;

    internal abstract XImage Image { get; }
}

public class PdfBitmap : PdfImage
{
    public PdfBitmap(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        Image = Load(copy.ToArray());
    }

    internal override XImage Image { get; }

    private static XImage Load(byte[] bytes)
    {
        // The image is written when the document is saved, after the caller's stream may be gone: keep an own copy.
        try
        {
            return XImage.FromStream(new MemoryStream(bytes, writable: false));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            using var bitmap = SKBitmap.Decode(bytes) ?? throw new ArgumentException("The stream holds no image that can be read.", nameof(bytes), ex);
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return XImage.FromStream(new MemoryStream(data.ToArray(), writable: false));
        }
    }
}
