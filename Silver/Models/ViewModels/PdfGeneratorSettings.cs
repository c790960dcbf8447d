namespace Silver.Models.ViewModels;

// How an HTML page or string (or an image) is rendered to PDF. A side margin below zero takes MarginAll.
public class PdfGeneratorSettings
{
    public enum RenderingEngine
    {
        Blink,
        WebKit
    }

    public RenderingEngine Engine { get; set; }

    // Either a page address or the HTML itself.
    public string Url { get; set; }

    public string HtmlString { get; set; }

    public string HtmlHeader { get; set; }

    public string HtmlFooter { get; set; }

    public bool EnableHyperLink { get; set; }

    public bool EnableJavaScript { get; set; }

    public bool IsLandscape { get; set; }

    // Render without loading outside resources.
    public bool OfflineMode { get; set; }

    public string Password { get; set; }

    public int ViewPortWidth { get; set; }

    public float MarginAll { get; set; }

    public float MarginTop { get; set; } = -1;

    public float MarginRight { get; set; } = -1;

    public float MarginBottom { get; set; } = -1;

    public float MarginLeft { get; set; } = -1;
}
