using Silver.Models.ViewModels;
using Syncfusion.Drawing;
using Syncfusion.EJ2.PdfViewer;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace Silver.Services;

/// <summary>
/// PDF and image conversion built on Syncfusion types, which appear in the signatures, so
/// implementations are tied to that library. Results come back as byte arrays, a MemoryStream or a
/// PdfRenderer.
/// </summary>
public interface ISilverPdfGenerator
{
    /// <summary>
    /// Converts a JPG image to a PDF document.
    /// </summary>
    /// <param name="jpgData">The byte array representing the JPG image.</param>
    /// <param name="pageSettings">The settings for the PDF page.</param>
    /// <returns>A MemoryStream containing the converted PDF document.</returns>
    MemoryStream ConvertJpgToPdf(byte[] jpgData, PdfPageSettings pageSettings);

    /// <summary>
    /// Converts HTML string content to a PDF document asynchronously.
    /// </summary>
    /// <param name="pr">The PdfGeneratorSettings instance containing the HTML content and other settings.</param>
    /// <returns>A MemoryStream containing the PDF document.</returns>
    Task<MemoryStream> HtmlStringToPdfAsync(PdfGeneratorSettings pr);

    /// <summary>
    /// Converts a PDF byte array to a JPEG/JPG image.
    /// </summary>
    /// <param name="pdfBytes">The byte array representing the PDF file - will return first page only.</param>
    /// <returns>The byte array representing the converted JPEG/JPG image.</returns>
    byte[] ConvertPdfToJpg(byte[] pdfBytes);

    /// <summary>
    /// Converts PDF bytes to a PDF image.
    /// </summary>
    /// <param name="bytes">The PDF bytes to convert.</param>
    /// <returns>The byte array representing the PDF image.</returns>
    byte[] PdfToImage(byte[] bytes);

    /// <summary>
    /// Converts a PDF renderer image to a byte array.
    /// </summary>
    /// <param name="renderer">The PDF renderer containing the image.</param>
    /// <returns>The byte array representation of the image.</returns>
    byte[] PdfRendereToImage(PdfRenderer renderer);

    /// <summary>
    /// Converts a byte array representing a PDF document into a PdfRenderer object.
    /// </summary>
    /// <param name="bytes">The byte array representing the PDF document.</param>
    /// <returns>A PdfRenderer object that can be used to render the PDF document.</returns>
    PdfRenderer BytesToPdfRenderer(byte[] bytes);

    /// <summary>
    /// Converts an image byte array to a PDF byte array.
    /// </summary>
    /// <param name="imageBytes">The byte array of the image.</param>
    /// <param name="pgs">The PDF page settings.</param>
    /// <returns>The byte array representing the PDF.</returns>
    byte[] ConvertImageToPdf(byte[] imageBytes, PdfGeneratorSettings pgs);

    /// <summary>
    /// Stamps a PDF document with the specified watermark text.
    /// </summary>
    /// <param name="stringContent">The byte array representing the PDF document content.</param>
    /// <param name="watermarkText">The text to be used as the watermark.</param>
    /// <param name="pdfStringFormat">The format to be applied to the watermark text. If null, a default format will be used.</param>
    /// <param name="waterMarkOpacity">The opacity level of the watermark text. Default is 1 (fully opaque).</param>
    /// <param name="waterMarkPosition">The position of the watermark on the PDF page. Default is RectangleF.Empty.</param>
    /// <param name="pdfStandardFont">The standard font to be used for the watermark text. If null, a default font will be used.</param>
    /// <returns>The byte array representing the stamped PDF document.</returns>
    byte[] StampPdf(byte[] stringContent, string watermarkText, PdfStringFormat? pdfStringFormat = null, float waterMarkOpacity = 1f, RectangleF? waterMarkPosition = default, PdfStandardFont? pdfStandardFont = null);
}
