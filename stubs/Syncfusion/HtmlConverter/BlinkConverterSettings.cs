// Stand-in for Syncfusion.HtmlConverter.BlinkConverterSettings (paid, not served): the page settings the text stand-in honours (margins, orientation, password, header, footer).
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.HtmlConverter;

public class BlinkConverterSettings
{
    public PdfMargins Margin { get; set; } = new();

    public PdfPageOrientation Orientation { get; set; } = PdfPageOrientation.Portrait;

    // Scripts, hyperlinks and the viewport belong to a browser; the text stand-in keeps them for the callers only.
    public bool EnableJavaScript { get; set; } = true;

    public bool EnableHyperLink { get; set; } = true;

    public Size ViewPortSize { get; set; }

    public string Password { get; set; }

    public string HtmlHeader { get; set; }

    public string HtmlFooter { get; set; }
}
