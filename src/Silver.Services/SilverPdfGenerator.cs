/*
 * Turns images, HTML and URLs into PDFs, renders the first page of a PDF back into an image, and
 * stamps a text watermark onto existing PDFs. Syncfusion does the PDF work, SkiaSharp encodes the
 * rendered images, and ImageSharp re-encodes input images before they are placed on a page. One
 * HTML converter per rendering engine is built in the constructor and shared by every call.
 * HtmlStringToPdfAsync overwrites their settings before each conversion, so it runs one conversion
 * at a time behind a one-slot semaphore. The PDF-to-image path is a chain: ConvertPdfToJpg calls
 * PdfToImage, which builds a renderer with BytesToPdfRenderer and exports it through
 * PdfRendereToImage.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using Silver.Application;
using Silver.Models.ViewModels;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tga;
using SkiaSharp;
using Syncfusion.Drawing;
using Syncfusion.EJ2.PdfViewer;
using Syncfusion.HtmlConverter;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Interactive;
using Syncfusion.Pdf.Parsing;
using Image = SixLabors.ImageSharp.Image;
using RectangleF = Syncfusion.Drawing.RectangleF;
using Size = Syncfusion.Drawing.Size;

namespace Silver.Services
{
    /// <summary>
    /// A service that generates, converts and stamps PDF documents.
    /// </summary>
    public class SilverPdfGenerator : ISilverPdfGenerator
    {
        /// <summary>
        /// Allows one HTML conversion at a time; without it, two concurrent calls could replace
        /// each other's ConverterSettings on the shared converters between assigning them and
        /// calling Convert.
        /// </summary>
        private readonly SemaphoreSlim _htmlLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Creating both converters here moves their setup cost to construction;
        /// ReuseBrowserProcess keeps the browser process alive between conversions instead of
        /// starting a new one for each call.
        /// </summary>
        public SilverPdfGenerator()
        {
            //Load the required shared libraries on application startup to avoid taking more time for initialization on required period.
            blinkConverter = new HtmlToPdfConverter(HtmlRenderingEngine.Blink);
            blinkConverter.ReuseBrowserProcess = true;
            webKitConverter = new HtmlToPdfConverter(HtmlRenderingEngine.WebKit);
            webKitConverter.ReuseBrowserProcess = true;
        }

        /// <summary>
        /// The null initializers run before the constructor body, which then replaces both fields
        /// with live converters.
        /// </summary>
        private readonly HtmlToPdfConverter blinkConverter = null;
        private HtmlToPdfConverter webKitConverter = null;
        /// <summary>
        /// Convert the JPG to PDF (DEV).
        /// </summary>
        /// <param name="jpgData">The jpg data.</param>
        /// <param name="pageSettings">The page settings.</param>
        /// <returns>A memory stream of the PDF</returns>
        public MemoryStream ConvertJpgToPdf(byte[] jpgData, PdfPageSettings pageSettings)
        {
            // Created outside the using block so it outlives the document; the caller receives it
            // and is responsible for disposing it.
            var outputStream = new MemoryStream();
            using (PdfDocument document = new PdfDocument { PageSettings = pageSettings })
            {
                PdfPage page = document.Pages.Add();
                using (MemoryStream imageStream = new MemoryStream(jpgData))
                {
                    PdfBitmap image = new PdfBitmap(imageStream);
                    var graphics = page.Graphics;
                    // Drawn at the top-left corner at the bitmap's own size; unlike
                    // ConvertImageToPdf, nothing is scaled or centred.
                    graphics.DrawImage(image, 0, 0);
                }

                document.Save(outputStream);
            }

            outputStream.Position = 0; // Reset position for read access

            return outputStream;
        }

        /// <summary>
        /// Convert the adress or html string to the pure PDF generation
        /// </summary>
        /// <param name="pr">Object with all the options of the PDF generation</param>
        public async Task<MemoryStream?> HtmlStringToPdfAsync(PdfGeneratorSettings pr)
        {
            // The stopwatch starts before the lock is awaited, so the first logged time includes
            // any wait behind another conversion.
            Stopwatch stopWatch = Stopwatch.StartNew();
           await _htmlLock.WaitAsync();
            try
            {
                BlinkConverterSettings converterSettings = new BlinkConverterSettings();
                System.Console.WriteLine($"Initiate settings: {stopWatch.ElapsedMilliseconds} ms");

                // Each side uses its own margin when it is zero or more and MarginAll otherwise;
                // for example, MarginTop -1 with MarginAll 20 gives a top margin of 20, while
                // MarginTop 0 keeps 0.
                converterSettings.Margin = new PdfMargins() { Top = pr.MarginTop > -1 ? pr.MarginTop : pr.MarginAll , Right = pr.MarginRight > -1 ? pr.MarginRight : pr.MarginAll, Left = pr.MarginLeft > -1 ? pr.MarginLeft : pr.MarginAll, Bottom = pr.MarginBottom > -1 ? pr.MarginBottom : pr.MarginAll };
                converterSettings.Orientation = pr.IsLandscape ? PdfPageOrientation.Landscape : PdfPageOrientation.Portrait;
                converterSettings.EnableJavaScript = pr.EnableJavaScript;
                converterSettings.EnableHyperLink = pr.EnableHyperLink;
                // A viewport width of zero or less falls back to 1200; the height is passed as 0.
                converterSettings.ViewPortSize = new Size(pr.ViewPortWidth > 0 ? pr.ViewPortWidth : 1200, 0);

                // Password, footer and header are assigned only when non-blank, so blank values
                // leave the new settings object's defaults in place.
                if (!string.IsNullOrWhiteSpace(pr.Password))
                {
                    converterSettings.Password = pr.Password;
                }
                if (!string.IsNullOrWhiteSpace(pr.HtmlFooter))
                {
                    converterSettings.HtmlFooter = pr.HtmlFooter;
                }
                if (!string.IsNullOrWhiteSpace(pr.HtmlHeader))
                {
                    converterSettings.HtmlHeader = pr.HtmlHeader;
                }

                // Both converters receive the same settings object whichever engine is chosen;
                // mutating this shared state is the reason the lock is held.
                blinkConverter.ConverterSettings = converterSettings;
                webKitConverter.ConverterSettings = converterSettings;

                PdfDocument? pdfDoc = null;
                // A non-blank Url takes precedence over HtmlString, and any engine value other
                // than Blink is sent to WebKit.
                if (!string.IsNullOrWhiteSpace(pr.Url))
                {
                    if (pr.Engine == PdfGeneratorSettings.RenderingEngine.Blink)
                    {
                        pdfDoc = blinkConverter.Convert(pr.Url);
                    }
                    else
                    {
                        pdfDoc = webKitConverter.Convert(pr.Url);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(pr.HtmlString))
                {
                    if (pr.Engine == PdfGeneratorSettings.RenderingEngine.Blink)
                    {
                        // The application's base directory is passed as the base URL, so relative
                        // resources in the HTML resolve against it.
                        pdfDoc = blinkConverter.Convert(pr.HtmlString, AppDomain.CurrentDomain.BaseDirectory);
                    }
                    else
                    {
                        pdfDoc = webKitConverter.Convert(pr.HtmlString, AppDomain.CurrentDomain.BaseDirectory);
                    }
                    System.Console.WriteLine($"Converting html to pdf: {stopWatch.ElapsedMilliseconds} ms");
                    // Restarted so that the next log line measures only the save.
                    stopWatch.Restart();
                }

                // Reached with null when both Url and HtmlString are blank.
                if (pdfDoc == null)
                {
                    return null;
                }

                var stream = new MemoryStream();
                pdfDoc.Save(stream);
                // For a URL the stopwatch was not restarted after conversion, so this figure also
                // includes the conversion time.
                System.Console.WriteLine($"Saving pdf: {stopWatch.ElapsedMilliseconds} ms");
                stopWatch.Restart();

                // close
                pdfDoc.Close(true);

                // Reset stream position
                stream.Position = 0;

                // The stream is rewound for reading and belongs to the caller; the finally block
                // releases the lock on this path, the null path and any exception alike.
                return stream;
            }
            finally
            {
                _htmlLock.Release();
                stopWatch.Restart();
            }
        }

        /// <summary>
        /// Only the first page is rendered, through PdfToImage; that encoded image is decoded again
        /// and re-encoded as JPEG at quality 100.
        /// </summary>
        public byte[] ConvertPdfToJpg(byte[] pdfBytes)
        {
            using SKImage image = SKImage.FromEncodedData(PdfToImage(pdfBytes));
            using SKData data = image.Encode(SKEncodedImageFormat.Jpeg, 100);
            return data.ToArray();
        }
        public byte[] PdfToImage(byte[] bytes)
        {
            // The renderer is disposed in the finally block whether or not rendering succeeds.
            PdfRenderer pdfRenderer = BytesToPdfRenderer(bytes);
            try
            {
                return PdfRendereToImage(pdfRenderer);
            }
            finally
            {
                pdfRenderer.Dispose();
            }
        }
        /// <summary>
        /// Exports page index 0 only, so later pages of a multi-page PDF are ignored.
        /// </summary>
        public byte[] PdfRendereToImage(PdfRenderer renderer)
        {
            using (var bitmap = renderer.ExportAsImage(0))
            {
                // Convert to image
                using SKImage image = SKImage.FromPixels(bitmap.PeekPixels());
                using SKData data = image.Encode();

                // Save to stream
                Stream stream = data.AsStream();

                // Reads the entire encoded stream into one array; its length is cast to int.
                using (var reader = new BinaryReader(stream))
                {
                    return reader.ReadBytes((int)stream.Length);
                }
            }
        }
        /// <summary>
        /// The caller owns the returned renderer and must dispose it, as PdfToImage does.
        /// </summary>
        public PdfRenderer BytesToPdfRenderer(byte[] bytes)
        {
            var pdfRenderer = new PdfRenderer();
            pdfRenderer.Load(bytes);
            return pdfRenderer;
        }

        /// <summary>
        /// Applies the same margin fallback as the HTML path, then scales the image to fit the
        /// page's client area and centres it on a single page.
        /// </summary>
        public byte[] ConvertImageToPdf(byte[] imageBytes, PdfGeneratorSettings pgs)
        {
            PdfPageSettings pageSettings = new PdfPageSettings
            {
                Margins = new PdfMargins
                {
                    Top = pgs.MarginTop > -1 ? pgs.MarginTop : pgs.MarginAll,
                    Right = pgs.MarginRight > -1 ? pgs.MarginRight : pgs.MarginAll,
                    Left = pgs.MarginLeft > -1 ? pgs.MarginLeft : pgs.MarginAll,
                    Bottom = pgs.MarginBottom > -1 ? pgs.MarginBottom : pgs.MarginAll
                },
                Orientation = pgs.IsLandscape ? PdfPageOrientation.Landscape : PdfPageOrientation.Portrait
            };

            // Load the image from the given bytes:
            using (Image loadedImage = Image.Load(imageBytes))
            {
                using (PdfDocument document = new PdfDocument { PageSettings = pageSettings })
                {
                    if (!string.IsNullOrWhiteSpace(pgs.Password))
                    {
                        // Sets the password required to open the saved PDF; blank passwords are
                        // skipped.
                        document.Security.UserPassword = pgs.Password;
                    }
                    //Add a page.
                    PdfPage page = document.Pages.Add();

                    //Create PDF graphics for the page.
                    PdfGraphics graphics = page.Graphics;

                    using (MemoryStream imageStream = new MemoryStream())
                    {
                        PngEncoder pngEncoder = new PngEncoder();
                        // Re-encoding to PNG means whatever format ImageSharp could load reaches
                        // PdfBitmap in a single format.
                        loadedImage.Save(imageStream, pngEncoder);
                        imageStream.Position = 0; // Reset position for read access
                        //Load the image from the stream.
                        PdfBitmap image = new PdfBitmap(imageStream);
                        // Float division, because the client size is a float; for example, a
                        // 500x700 client area and a 1000x1000 image give scaleX 0.5 and scaleY
                        // 0.7.
                        float scaleX = page.GetClientSize().Width / image.Width;
                        float scaleY = page.GetClientSize().Height / image.Height;
                        // Taking the smaller factor keeps the aspect ratio; in the example the
                        // scale is 0.5 and the image is drawn at 500x500. Images smaller than the
                        // page get a factor above 1 and are enlarged.
                        float scale = Math.Min(scaleX, scaleY); // Ensure the image fits within the page

                        float imageWidth = image.Width * scale;
                        float imageHeight = image.Height * scale;

                        // Continuing the example, positionX is (500-500)/2 = 0 and positionY is
                        // (700-500)/2 = 100.
                        float positionX = (page.GetClientSize().Width - imageWidth) / 2; // Center horizontally
                        float positionY = (page.GetClientSize().Height - imageHeight) / 2; // Center vertically
                                                                                           //Draw the image to the PDF page.
                        graphics.DrawImage(image, positionX, positionY, imageWidth, imageHeight);
                    }

                    using (MemoryStream outputStream = new MemoryStream())
                    {
                        document.Save(outputStream);
                        // ToArray copies the bytes out, so the array stays valid after the stream
                        // and document are disposed.
                        return outputStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// stringContent holds the PDF bytes to stamp. The defaults are a 500x500 annotation at
        /// (10,10), 14pt bold Helvetica, top-left aligned text and full opacity.
        /// </summary>
        public byte[] StampPdf(byte[] stringContent, string watermarkText, PdfStringFormat? pdfStringFormat = null, float waterMarkOpacity = 1, RectangleF? waterMarkPosition = null, PdfStandardFont? pdfStandardFont = null)
        {
            byte[] fileBytes;
            using (MemoryStream stream = new MemoryStream(stringContent))
            {
                //Load PDF document.
                PdfLoadedDocument pdfLoadedDocument = new PdfLoadedDocument(stream);
                //Create a watermark annotation.
                waterMarkPosition ??= new RectangleF(10, 10, 500, 500);
                // The text is later drawn into a fixed 500x500 area of the appearance, whatever
                // the size of this rectangle.
                PdfWatermarkAnnotation pdfWatermarkAnnotation = new PdfWatermarkAnnotation(waterMarkPosition.Value);

                pdfWatermarkAnnotation.Opacity = waterMarkOpacity;
                //Set the font and Brush
                pdfStandardFont ??= new PdfStandardFont(PdfFontFamily.Helvetica, 14, PdfFontStyle.Bold);
                pdfStringFormat ??= new PdfStringFormat(PdfTextAlignment.Left, PdfVerticalAlignment.Top);

                //Draw the text.
                pdfWatermarkAnnotation.Appearance.Normal.Graphics.DrawString(watermarkText, pdfStandardFont, PdfBrushes.DarkGreen, new RectangleF(0, 0, 500, 500), pdfStringFormat);
                //Add annotation with all pages.
                foreach (PdfLoadedPage loadedPage in pdfLoadedDocument.Pages)
                {
                    // One annotation instance, built once, is added to each page of the loaded
                    // document.
                    loadedPage.Annotations.Add(pdfWatermarkAnnotation);
                }
                MemoryStream outputStream = new MemoryStream();
                using (outputStream)
                {
                    //Save document.
                    pdfLoadedDocument.Save(outputStream);
                    // The bytes are copied while the stream is still open; the using block
                    // disposes it right afterwards.
                    fileBytes = outputStream.ToArray();
                    //Close document.
                    pdfLoadedDocument.Close(true);
                }
            }
            return fileBytes;
        }
    }
}
