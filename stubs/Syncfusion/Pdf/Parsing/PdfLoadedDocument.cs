// Stand-in for Syncfusion.Pdf.Parsing.PdfLoadedDocument (Syncfusion is paid, not served): an existing PDF opened for changes with PDFsharp.
using PdfSharp.Pdf.IO;

namespace Syncfusion.Pdf.Parsing;

public class PdfLoadedDocument : IDisposable
{
    private readonly PdfSharp.Pdf.PdfDocument document;
    private bool closed;

    public PdfLoadedDocument(Stream file)
    {
        ArgumentNullException.ThrowIfNull(file);
        var copy = new MemoryStream();
        file.CopyTo(copy);
        copy.Position = 0;
        document = PdfReader.Open(copy, PdfDocumentOpenMode.Modify);
        Pages = new PdfLoadedPageCollection(document.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => new PdfLoadedPage(p)).ToList());
    }

    public PdfLoadedPageCollection Pages { get; }

    public void Save(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (closed)
            throw new ObjectDisposedException(nameof(PdfLoadedDocument));
        document.Save(stream, false);
    }

    /// <summary>
    /// The completely flag is not read: false closes and disposes the document just as true does,
    /// whereas Syncfusion ties full disposal to true.
    /// </summary>
    public void Close(bool completely)
    {
        if (closed)
            return;
        closed = true;
        document.Dispose();
    }

    public void Dispose() => Close(true);
}

public class PdfLoadedPageCollection : IEnumerable<PdfLoadedPage>
{
    private readonly List<PdfLoadedPage> pages;

    internal PdfLoadedPageCollection(List<PdfLoadedPage> pages)
    {
        this.pages = pages;
    }

    public int Count => pages.Count;

    public PdfLoadedPage this[int index] => pages[index];

    public IEnumerator<PdfLoadedPage> GetEnumerator() => pages.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
