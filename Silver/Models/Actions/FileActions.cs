/*
 * Holds the models for file actions: loading, saving, downloading, parsing input into variables,
 * converting a variable to another format and exporting a template. The outputs depend on
 * settings. LoadFileAction switches between single-file outputs and a collection output by
 * LoadingFileType. DataParserAction creates one output per parse parameter, and its type comes
 * from InputType and that parameter's result setting: the setting is mapped to the name of an
 * ActionVariableTypes member and then parsed. ConvertorAction reports the variable it reads
 * through GetVariableReferences. ExportAction exposes IsXslt, a computed view over ExportType that
 * is not serialized.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;
using Silver.Models.Template;

namespace Silver.Models.Actions;

// Loads one file (its data, file, name and type) or a set of files.
public class LoadFileAction : ResultAction, IActionResultFound, ISetupDepandantAction
{
    /// <summary>
    /// Decides which outputs GetLocalVariables declares: File gives single-file outputs, any other
    /// value gives a collection.
    /// </summary>
    public LoadingFileTypes LoadingFileType { get; set; }

    public SilverParameter Path { get; set; }

    public SilverParameters Files { get; set; } = new();

    public string DirectoryFileFilter { get; set; }

    public string FileType { get; set; }

    [JsonIgnore, XmlIgnore]
    public bool ResultFoundStatus { get; set; }

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        // Only LoadingFileTypes.File gives the four single-file outputs (Data, File, FileName,
        // DataType). Every other value gives the one FileCollection output.
        if (LoadingFileType == LoadingFileTypes.File)
        {
            variables.Add(File("Data", ActionVariableTypes.Data));
            variables.Add(File("File", ActionVariableTypes.File));
            variables.Add(Local("FileName", "FileName", ActionVariableTypes.String));
            variables.Add(Local("DataType", "DataType", ActionVariableTypes.String));
        }
        else
        {
            ActionVariableMeta files = File("FileCollection", ActionVariableTypes.FileCollection);
            // Only the collection output sets RequiresType.
            files.RequiresType = true;
            variables.Add(files);
        }

        return variables;
    }

    /// <summary>
    /// Works like Local with equal local and variable names, and also copies the action's FileType
    /// at call time. FileName and DataType are built with plain Local, so they carry no FileType.
    /// </summary>
    private ActionVariableMeta File(string localName, ActionVariableTypes type)
    {
        ActionVariableMeta variable = Local(localName, localName, type);
        variable.FileType = FileType;
        return variable;
    }
}

public class SaveFileAction : ResultAction
{
    public SilverParameter Path { get; set; }

    public SilverParameter FileName { get; set; }

    public SilverParameter FileData { get; set; }

    public bool CanOverwrite { get; set; }

    public bool CanIncrementIfExist { get; set; }

    // The file as written: its folder, its name (incremented when it existed) and its data.
    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        // Four outputs come from one save: the folder and name as strings, the data, and the file.
        variables.Add(Local("Path", "Path", ActionVariableTypes.String));
        variables.Add(Local("FileName", "FileName", ActionVariableTypes.String));
        variables.Add(Local("FileData", "FileData", ActionVariableTypes.Data));
        variables.Add(Local("File", "File", ActionVariableTypes.File));
        return variables;
    }
}

public class DownloadAction : ResultAction, ISetupDepandantAction
{
    public SilverParameter FileName { get; set; }

    public SilverParameter FileData { get; set; }
}

// Parses the input (JSON, XML, regex, data table or file) into one variable per parse parameter.
public class DataParserAction : ResultAction, IActionResultFound, ISetupDepandantAction
{
    public DataParserInputTypes InputType { get; set; }

    public SilverParameter InputParameter { get; set; }

    public List<string> DataTableColumns { get; set; } = new();

    /// <summary>
    /// Each parameter here becomes one output, and its result-type settings decide that output's
    /// type.
    /// </summary>
    public List<ParserParameter> ParseParameters { get; set; } = new();

    [JsonIgnore, XmlIgnore]
    public bool ResultFoundStatus { get; set; }

    // A data table parameter names its result by Value, the others by Name.
    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        foreach (ParserParameter parameter in ParseParameters)
        {
            // With DataTable input, a parameter with Name "Total" and Value "SumCol" gets the
            // local name "SumCol" and the variable name "Total". With any other input, both names
            // are "Total".
            string localName = InputType == DataParserInputTypes.DataTable ? parameter.Value : parameter.Name;
            variables.Add(Local(localName, parameter.Name, GetVariableType(parameter), parameter.Name));
        }

        return variables;
    }

    private ActionVariableTypes GetVariableType(ParserParameter parameter)
    {
        // The switch yields the name of an ActionVariableTypes member, which is then parsed back
        // into the enum. The Json, Regex, default XML and Json, Xml or Base64 file branches pass
        // their own enum member names through unchanged. OuterXml maps to Object, OuterXmls to
        // Objects, DataRow to DataRow, DataRows to DataTable and any other data table result to
        // Number. A file cast of File maps to File, and any other cast to String. Any InputType
        // not listed falls to the file branch.
        string result = InputType switch
        {
            DataParserInputTypes.Json => parameter.JsonResultTypes.ToString(),
            DataParserInputTypes.Xml => parameter.XmlResultTypes switch
            {
                ParserXmlResultTypes.OuterXml => nameof(ActionVariableTypes.Object),
                ParserXmlResultTypes.OuterXmls => nameof(ActionVariableTypes.Objects),
                _ => parameter.XmlResultTypes.ToString()
            },
            DataParserInputTypes.Regex => parameter.RegexResultTypes.ToString(),
            DataParserInputTypes.DataTable => parameter.DataTableResultTypes switch
            {
                ParserDataTableResultTypes.DataRow => nameof(ActionVariableTypes.DataRow),
                ParserDataTableResultTypes.DataRows => nameof(ActionVariableTypes.DataTable),
                _ => nameof(ActionVariableTypes.Number)
            },
            _ => parameter.FileCastType switch
            {
                ActionDataTypes.Json or ActionDataTypes.Xml or ActionDataTypes.Base64 => parameter.FileCastType.ToString(),
                ActionDataTypes.File => nameof(ActionVariableTypes.File),
                _ => nameof(ActionVariableTypes.String)
            }
        };
        // Enum.Parse is case-sensitive here and throws ArgumentException when the name matches no
        // ActionVariableTypes member.
        return Enum.Parse<ActionVariableTypes>(result);
    }
}

/// <summary>
/// Holds the settings for every input type at once; GetVariableType reads only the setting that
/// matches the action's InputType.
/// </summary>
public class ParserParameter : SilverParameter
{
    public ParserJsonResultType JsonResultTypes { get; set; }

    public ParserXmlResultTypes XmlResultTypes { get; set; }

    public ParserRegexResultTypes RegexResultTypes { get; set; }

    public ActionDataTypes FileCastType { get; set; }

    public ParserDataTableResultTypes DataTableResultTypes { get; set; }

    public ParserDataTableDataRowResults DataTableDataRowResults { get; set; }

    public ParserDataTableOperationResults DataTableOperationResults { get; set; }

    public string CalculationColumn { get; set; }

    public int IndexOf { get; set; }

    // Data table rows are filtered by these groups (OR of AND groups).
    public List<ConstraintsEditModel> OrConstraint { get; set; } = new();
}

// Converts the variable VariableId into an image, PDF, Word document or zip archive.
public class ConvertorAction : ResultAction, ISetupDepandantAction
{
    public string InputType { get; set; }

    public string FileName { get; set; }

    public string FileType { get; set; }

    public string ImageType { get; set; }

    public ConvertorOutputType OutputType { get; set; }

    public string VariableName { get; set; }

    public string VariableId { get; set; }

    public ConvertorImageSettings ImageSettings { get; set; }

    public ConvertorZipSettings ZipSettings { get; set; }

    public ConvertorPdfSettings PdfSettings { get; set; }

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        // The converted result is a File-typed output named "FileData", next to a string
        // "DataType".
        variables.Add(Local("FileData", "FileData", ActionVariableTypes.File));
        variables.Add(Local("DataType", "DataType", ActionVariableTypes.String));
        return variables;
    }

    protected override IEnumerable<(string Field, string VariableId)> GetVariableReferences()
    {
        // VariableName wins when it has non-whitespace text; otherwise VariableId is reported.
        // Either way the field name is "input".
        yield return ("input", string.IsNullOrWhiteSpace(VariableName) ? VariableId : VariableName);
    }
}

// Renders the template TemplateName with TemplateParameters.
public class ExportAction : ResultAction, ISetupDepandantAction
{
    public string FolderName { get; set; }

    public string TemplateName { get; set; }

    public string ExportType { get; set; }

    public string XsltOutputFormat { get; set; }

    // An XSLT export is one whose ExportType is "Xslt".
    [JsonIgnore, XmlIgnore]
    public bool IsXslt
    {
        // The comparison ignores case, so "xslt" and "XSLT" also count; a null ExportType gives
        // false.
        get => string.Equals(ExportType, XsltExportType, StringComparison.OrdinalIgnoreCase);
        // Setting true stores "Xslt". Setting false clears ExportType to null only when it
        // currently reads as Xslt, so another type such as "Pdf" is left as it is.
        set => ExportType = value ? XsltExportType : IsXslt ? null : ExportType;
    }

    private const string XsltExportType = "Xslt";

    public SilverParameters TemplateParameters { get; set; } = new();

    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        // The rendered template is exposed as one File output named "ExportResult".
        variables.Add(Local("ExportResult", "ExportResult", ActionVariableTypes.File));
        return variables;
    }
}
