using Silver.Models;
using Silver.Models.ViewModels;
namespace Silver.Services;

/// <summary>
/// Gets PDF bytes from a remote HTML-to-PDF endpoint. The returned task completes with the bytes of
/// the PDF.
/// </summary>
public interface IPdfGeneratorWebService
{
    /// <summary>
    /// Requests a PDF to be generated from an HTMLToPdf.Net endpoint..
    /// </summary>
    /// <returns>The bytes of the generated PDF.</returns>
    Task<byte[]> RequestPdf(string html, HtmlToPdfRequest pdfRequest);
}
