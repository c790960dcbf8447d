// Stand-in for Syncfusion.Pdf.PdfDocument (Syncfusion is paid, not served): a new PDF written with PDFsharp.
using PdfSharp.Drawing;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Security;

namespace Syncfusion.Pdf;

public class PdfDocument : IDisposable
{
    private readonly PdfSharp.Pdf.PdfDocument document = new();
    private bool rendered;
    private bool closed;

    public PdfDocument()
    {
        Pages = new PdfDocumentPageCollection(this);
    }

    public PdfPageSettings PageSettings { get; set; } = new();

    public PdfDocumentPageCollection Pages { get; }

    public PdfSecurity Security { get; } = new();

    public void Save(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (closed)
            throw new ObjectDisposedException(nameof(PdfDocument));
        // Drawing recorded after the first Save is not written by a later Save, unlike Syncfusion,
        // where each graphics call goes into the page content when it is made.
        if (!rendered)
        {
            // Drawing is recorded on each page's PdfGraphics and written here, once, inside the page margins.
            foreach (var page in Pages)
            {
                using var graphics = XGraphics.FromPdfPage(page.Inner);
                graphics.TranslateTransform(page.Margins.Left, page.Margins.Top);
                page.Graphics.Render(graphics, 1);
            }
            rendered = true;
        }
        Security.ApplyTo(document);
        document.Save(stream, false);
    }

    public void Close(bool completely)
    {
        if (closed)
            return;
        closed = true;
        document.Dispose();
    }

    public void Dispose() => Close(true);

    internal PdfPage AddPage()
    {
        var settings = PageSettings ?? new PdfPageSettings();
        var size = settings.Orientation == PdfPageOrientation.Landscape
            ? new SizeF(Math.Max(settings.Size.Width, settings.Size.Height), Math.Min(settings.Size.Width, settings.Size.Height))
            : new SizeF(Math.Min(settings.Size.Width, settings.Size.Height), Math.Max(settings.Size.Width, settings.Size.Height));
        var inner = document.AddPage();
        inner.Width = XUnit.FromPoint(size.Width);
        inner.Height = XUnit.FromPoint(size.Height);
        return new PdfPage(inner, size, settings.Margins.Copy());
    }
}

public class PdfDocumentPageCollection : IEnumerable<PdfPage>
{
    private readonly PdfDocument document;
    private readonly List<PdfPage> pages = new();

    internal PdfDocumentPageCollection(PdfDocument document)
    {
        this.document = document;
    }

    public int Count => pages.Count;

    public PdfPage this[int index] => pages[index];

    public PdfPage Add()
    {
        var page = document.AddPage();
        pages.Add(page);
        return page;
    }

    public IEnumerator<PdfPage> GetEnumerator() => pages.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
