/*
 * Configurations for file and data nodes: load file, save file, download, data parser, convertor
 * and export. Paths, file names and file contents are mostly given as parameter specifications.
 * The parser takes one input and a list of parser parameters, each with result settings for every
 * parser kind and optional condition groups. The convertor picks an output type and can hold
 * separate image, archive and PDF settings blocks.
 */
using Silver.Models.Enums;

namespace Silver.Models.Actions.Compact;

public class LoadFileActionCompactConfiguration
{
    public LoadingFileTypes Type { get; set; }

    public ActionCompactParameterSpecification Path { get; set; }

    /// <summary>
    /// A plain string, while Path is a parameter.
    /// </summary>
    public string DirectoryFilter { get; set; }

    public string FileType { get; set; }

    public List<ActionCompactParameterSpecification> Files { get; set; } = new();

    public bool PostSetupBreakpoint { get; set; }

    public bool CancelOnError { get; set; }
}

public class SaveFileActionCompactConfiguration
{
    public ActionCompactParameterSpecification Path { get; set; }

    public ActionCompactParameterSpecification FileName { get; set; }

    public ActionCompactParameterSpecification FileData { get; set; }

    /// <summary>
    /// Two independent flags; nothing here prevents both being set.
    /// </summary>
    public bool Overwrite { get; set; }

    public bool IncrementIfExists { get; set; }

    public bool CancelOnError { get; set; }
}

public class DownloadActionCompactConfiguration
{
    public ActionCompactParameterSpecification FileName { get; set; }

    public ActionCompactParameterSpecification FileData { get; set; }

    public bool CancelOnError { get; set; }
}

public class DataParserActionCompactConfiguration
{
    /// <summary>
    /// An enum here, whereas the convertor's InputType below is a free string.
    /// </summary>
    public DataParserInputTypes InputType { get; set; }

    public ActionCompactParameterSpecification Input { get; set; }

    /// <summary>
    /// Column names kept as plain strings, in list order.
    /// </summary>
    public List<string> DataTableColumns { get; set; } = new();

    public List<ParserParameterCompactSpecification> Parameters { get; set; } = new();

    public bool PostSetupBreakpoint { get; set; }

    public bool CancelOnError { get; set; }
}

public class ParserParameterCompactSpecification
{
    public ActionCompactParameterSpecification Parameter { get; set; }

    /// <summary>
    /// JSON, XML, regex and data-table result types sit side by side; every parameter holds all of
    /// them whichever kind is parsed.
    /// </summary>
    public ParserJsonResultType JsonResultType { get; set; }

    public ParserXmlResultTypes XmlResultType { get; set; }

    public ParserRegexResultTypes RegexResultType { get; set; }

    public ActionDataTypes FileCastType { get; set; }

    public ParserDataTableResultTypes DataTableResultType { get; set; }

    public ParserDataTableDataRowResults DataRowResult { get; set; }

    public ParserDataTableOperationResults Operation { get; set; }

    public string CalculationColumn { get; set; }

    /// <summary>
    /// An int that defaults to 0 when not set.
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Condition groups in the same form as the control nodes use.
    /// </summary>
    public List<ActionCompactConditionGroupSpecification> Any { get; set; } = new();
}

public class ConvertorActionCompactConfiguration
{
    public string InputType { get; set; }

    public string InputAlias { get; set; }

    public string FileName { get; set; }

    public string FileType { get; set; }

    public ConvertorOutputType OutputType { get; set; }

    public string ImageType { get; set; }

    /// <summary>
    /// Image, Archive and Pdf are separate optional blocks that stay null unless set.
    /// </summary>
    public ConvertorImageCompactSettings Image { get; set; }

    public ConvertorZipCompactSettings Archive { get; set; }

    public ConvertorPdfCompactSettings Pdf { get; set; }

    public bool PostSetupBreakpoint { get; set; }

    public bool CancelOnError { get; set; }
}

public class ConvertorImageCompactSettings
{
    /// <summary>
    /// Width and height are value-and-unit pairs, so each can carry its own unit.
    /// </summary>
    public ActionCompactSizing Width { get; set; }

    public ActionCompactSizing Height { get; set; }

    public bool PreserveAspectRatio { get; set; }

    /// <summary>
    /// An int with no range enforced here.
    /// </summary>
    public int Quality { get; set; }

    public ImageCompressPositioning Positioning { get; set; }
}

public class ConvertorZipCompactSettings
{
    public string ArchiveType { get; set; }

    public List<ActionCompactParameterSpecification> Files { get; set; } = new();
}

public class ConvertorPdfCompactSettings
{
    public string PageSize { get; set; }

    public ConvertorOrientation Orientation { get; set; }

    /// <summary>
    /// Each margin side has its own value and unit.
    /// </summary>
    public ActionCompactSizing MarginTop { get; set; }

    public ActionCompactSizing MarginRight { get; set; }

    public ActionCompactSizing MarginBottom { get; set; }

    public ActionCompactSizing MarginLeft { get; set; }

    public ActionCompactParameterSpecification HtmlHeader { get; set; }

    public ActionCompactParameterSpecification HtmlFooter { get; set; }

    public ActionCompactParameterSpecification Password { get; set; }

    /// <summary>
    /// Starts empty, so a PDF conversion merges nothing unless files are added.
    /// </summary>
    public List<ActionCompactParameterSpecification> MergingFiles { get; set; } = new();

    public bool EnableJavascript { get; set; }

    public bool EnableHyperLink { get; set; }

    public bool RenderOffline { get; set; }
}

public class ExportActionCompactConfiguration
{
    public string Type { get; set; }

    public string FolderName { get; set; }

    public string TemplateName { get; set; }

    public string XsltOutputFormat { get; set; }

    public List<ActionCompactParameterSpecification> Parameters { get; set; } = new();

    public bool PostSetupBreakpoint { get; set; }

    public bool CancelOnError { get; set; }
}
