// Stand-in for Syncfusion.HtmlConverter.HtmlToPdfConverter (Blink/WebKit renderers, paid and not served): writes the HTML's text into PDF pages; no layout, styles or scripts.
using System.Net.Http;
using PdfSharp.Drawing;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.HtmlConverter;

public class HtmlToPdfConverter
{
    private const float FontSize = 11;
    private const float HeaderFontSize = 9;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(100) };

    public HtmlToPdfConverter(HtmlRenderingEngine renderingEngine)
    {
        RenderingEngine = renderingEngine;
    }

    /// <summary>
    /// The engine has no effect in this stub: Blink and WebKit both give the same text-only pages.
    /// </summary>
    public HtmlRenderingEngine RenderingEngine { get; }

    // There is no browser process behind the stand-in; the flag is kept for the callers.
    public bool ReuseBrowserProcess { get; set; }

    public BlinkConverterSettings ConverterSettings { get; set; } = new();

    public PdfDocument Convert(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        var uri = new Uri(url, UriKind.RelativeOrAbsolute);
        if (!uri.IsAbsoluteUri)
            uri = new Uri(Path.GetFullPath(url));
        var html = uri.IsFile
            ? File.ReadAllText(uri.LocalPath)
            : Http.GetStringAsync(uri).GetAwaiter().GetResult();
        return Convert(html, uri.ToString());
    }

    /// <summary>
    /// In this stub, baseUrl is never used and no images, stylesheets or scripts are loaded.
    /// Syncfusion renders the page in a browser engine and resolves relative links against baseUrl.
    /// </summary>
    public PdfDocument Convert(string html, string baseUrl)
    {
        var settings = ConverterSettings ?? new BlinkConverterSettings();
        var document = new PdfDocument
        {
            PageSettings = new PdfPageSettings
            {
                Margins = new PdfMargins
                {
                    Left = settings.Margin.Left,
                    Top = settings.Margin.Top,
                    Right = settings.Margin.Right,
                    Bottom = settings.Margin.Bottom
                },
                Orientation = settings.Orientation
            }
        };
        if (!string.IsNullOrEmpty(settings.Password))
            document.Security.UserPassword = settings.Password;

        var body = HtmlText.ToPlainText(html);
        var header = string.IsNullOrWhiteSpace(settings.HtmlHeader) ? "" : HtmlText.ToPlainText(settings.HtmlHeader);
        var footer = string.IsNullOrWhiteSpace(settings.HtmlFooter) ? "" : HtmlText.ToPlainText(settings.HtmlFooter);

        var font = new PdfStandardFont(PdfFontFamily.Helvetica, FontSize, PdfFontStyle.Regular);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, HeaderFontSize, PdfFontStyle.Regular);
        var topLeft = new PdfStringFormat(PdfTextAlignment.Left, PdfVerticalAlignment.Top);

        var first = document.Pages.Add();
        var client = first.GetClientSize();
        var measure = XGraphics.CreateMeasureContext(new XSize(client.Width, client.Height), XGraphicsUnit.Point, XPageDirection.Downwards);
        var xFont = font.ToXFont();
        var xSmallFont = smallFont.ToXFont();
        var lineHeight = (float)xFont.GetHeight();
        var headerLines = header.Length == 0 ? new List<string>() : TextLayout.Wrap(measure, header, xSmallFont, client.Width);
        var footerLines = footer.Length == 0 ? new List<string>() : TextLayout.Wrap(measure, footer, xSmallFont, client.Width);
        var headerHeight = headerLines.Count == 0 ? 0 : headerLines.Count * (float)xSmallFont.GetHeight() + lineHeight;
        var footerHeight = footerLines.Count == 0 ? 0 : footerLines.Count * (float)xSmallFont.GetHeight() + lineHeight;
        var bodyHeight = Math.Max(lineHeight, client.Height - headerHeight - footerHeight);
        var linesPerPage = Math.Max(1, (int)(bodyHeight / lineHeight));

        var lines = TextLayout.Wrap(measure, body, xFont, client.Width);
        var page = first;
        for (var start = 0; start == 0 || start < lines.Count; start += linesPerPage)
        {
            if (start > 0)
                page = document.Pages.Add();
            if (headerLines.Count > 0)
                page.Graphics.DrawString(string.Join("\n", headerLines), smallFont, PdfBrush.Black, new RectangleF(0, 0, client.Width, headerHeight), topLeft);
            var chunk = lines.Skip(start).Take(linesPerPage);
            page.Graphics.DrawString(string.Join("\n", chunk), font, PdfBrush.Black, new RectangleF(0, headerHeight, client.Width, bodyHeight), topLeft);
            if (footerLines.Count > 0)
                page.Graphics.DrawString(string.Join("\n", footerLines), smallFont, PdfBrush.Black,
                    new RectangleF(0, client.Height - footerHeight + lineHeight, client.Width, footerHeight), topLeft);
        }
        return document;
    }
}

public enum HtmlRenderingEngine
{
    WebKit,
    Blink
}
