/*
 * Settings models for converting output. Sizing pairs a number with its unit and is used for the
 * image size and the PDF margins. Image settings also give quality and where the scaled image
 * sits. Zip settings list their files as parameters. PDF settings add orientation, page and
 * rendering flags, and parameters for the password, header, footer and files to merge.
 */
using Silver.Models.Actions;
using Silver.Models.SilverModels;
using Silver.Models.Enums;

namespace Silver.Models.Template;

public class Sizing
{
    public double Value { get; set; }

    // The unit of Value, e.g. "px" or "mm".
    public string Type { get; set; }
}

public class ConvertorImageSettings
{
    public Sizing Height { get; set; }

    public Sizing Width { get; set; }

    public bool AspectRation { get; set; }

    public int Quality { get; set; }

    public ImageCompressPositioning ImagePositioning { get; set; }
}

public class ConvertorZipSettings
{
    public string ArchiveType { get; set; }

    /// <summary>
    /// Starts empty rather than null, as does MergingFiles below.
    /// </summary>
    public SilverParameters Files { get; set; } = new();
}

public class ConvertorPdfSettings
{
    public Sizing MarginTop { get; set; }

    public Sizing MarginLeft { get; set; }

    public Sizing MarginRight { get; set; }

    public Sizing MarginBotton { get; set; }

    public ConvertorOrientation Oriantation { get; set; }

    public bool EnableJavascript { get; set; }

    public bool EnableHyperLink { get; set; }

    public string PageSize { get; set; }

    public bool RenderOffline { get; set; }

    public SilverParameter Password { get; set; }

    public SilverParameter HtmlHeader { get; set; }

    public SilverParameter HtmlFooter { get; set; }

    public SilverParameters MergingFiles { get; set; } = new();
}
