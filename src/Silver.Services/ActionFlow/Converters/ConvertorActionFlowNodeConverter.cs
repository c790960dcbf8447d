using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;
using Silver.Models.Template;

namespace Silver.Services.ActionFlow.Converters;

public sealed class ConvertorActionFlowNodeConverter : ActionFlowNodeConverter<ConvertorAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Convertor;

    protected override ConvertorAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        // Unlike the alert converter, the error for a missing block does not include the node
        // name.
        ConvertorActionCompactConfiguration configuration = specification.Convertor ?? throw new ActionFlowCompilationException("convertor configuration is required.");
        // ResolveAlias supplies the variable whose ID is written to both VariableName and
        // VariableId below.
        var variable = context.ResolveAlias(configuration.InputAlias);
        return new ConvertorAction { InputType = configuration.InputType, FileName = configuration.FileName, FileType = configuration.FileType, VariableName = variable.ID, VariableId = variable.ID, ImageType = configuration.ImageType, OutputType = configuration.OutputType, ImageSettings = CompileImage(configuration.Image), ZipSettings = CompileArchive(configuration.Archive, context), PdfSettings = CompilePdf(configuration.Pdf, context), PostSetupBreakpoint = configuration.PostSetupBreakpoint, CancelOnError = configuration.CancelOnError };
    }

    protected override void DecompileAction(ConvertorAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context) => specification.Convertor = new ConvertorActionCompactConfiguration { InputType = action.InputType, FileName = action.FileName, FileType = action.FileType, InputAlias = context.ResolveAliasById(action, string.IsNullOrWhiteSpace(action.VariableName) ? action.VariableId : action.VariableName), ImageType = action.ImageType, OutputType = action.OutputType, Image = DecompileImage(action.ImageSettings), Archive = DecompileArchive(action.ZipSettings, action, context), Pdf = DecompilePdf(action.PdfSettings, action, context), PostSetupBreakpoint = action.PostSetupBreakpoint, CancelOnError = action.CancelOnError };

    /// <summary>
    /// Exposes the FileData output variable as "result" and DataType as "dataType". Every other
    /// variable uses the base key.
    /// </summary>
    public override string GetSourceKey(IAction action, ActionVariableMeta variable) => variable.LocalName switch { "FileData" => "result", "DataType" => "dataType", _ => base.GetSourceKey(action, variable) };

    /// <summary>
    /// PreserveAspectRatio is stored in the AspectRation field. Height and width are converted
    /// separately, so either one can be null.
    /// </summary>
    private static ConvertorImageSettings CompileImage(ConvertorImageCompactSettings settings) => settings is null ? null : new ConvertorImageSettings { Height = CompileSize(settings.Height), Width = CompileSize(settings.Width), AspectRation = settings.PreserveAspectRatio, Quality = settings.Quality, ImagePositioning = settings.Positioning };
    private static ConvertorImageCompactSettings DecompileImage(ConvertorImageSettings settings) => settings is null ? null : new ConvertorImageCompactSettings { Height = DecompileSize(settings.Height), Width = DecompileSize(settings.Width), PreserveAspectRatio = settings.AspectRation, Quality = settings.Quality, Positioning = settings.ImagePositioning };
    /// <summary>
    /// A size is a value plus a unit; the compact Unit is stored in Type.
    /// </summary>
    private static Sizing CompileSize(ActionCompactSizing size) => size is null ? null : new Sizing { Value = size.Value, Type = size.Unit };
    private static ActionCompactSizing DecompileSize(Sizing size) => size is null ? null : new ActionCompactSizing { Value = size.Value, Unit = size.Type };
    /// <summary>
    /// ArchiveType is copied directly, and each compact file parameter is compiled into
    /// result.Files by EntityCompactConversion.
    /// </summary>
    private static ConvertorZipSettings CompileArchive(ConvertorZipCompactSettings settings, ActionFlowCompilationContext context) { if (settings is null) return null; var result = new ConvertorZipSettings { ArchiveType = settings.ArchiveType }; EntityCompactConversion.AddParameters(result.Files, settings.Files, context); return result; }
    private static ConvertorZipCompactSettings DecompileArchive(ConvertorZipSettings settings, IAction action, ActionFlowDecompilationContext context) { if (settings is null) return null; var result = new ConvertorZipCompactSettings { ArchiveType = settings.ArchiveType }; EntityCompactConversion.AddParameters(result.Files, settings.Files, action, context); return result; }
    /// <summary>
    /// MergingFiles is given a new SilverParameters before parameters are added to it. The four
    /// margins are sizes, so each one keeps its own unit.
    /// </summary>
    private static ConvertorPdfSettings CompilePdf(ConvertorPdfCompactSettings settings, ActionFlowCompilationContext context) { if (settings is null) return null; var result = new ConvertorPdfSettings { MarginTop = CompileSize(settings.MarginTop), MarginLeft = CompileSize(settings.MarginLeft), MarginRight = CompileSize(settings.MarginRight), MarginBotton = CompileSize(settings.MarginBottom), Oriantation = settings.Orientation, EnableJavascript = settings.EnableJavascript, EnableHyperLink = settings.EnableHyperLink, PageSize = settings.PageSize, RenderOffline = settings.RenderOffline, Password = context.CompileParameter(settings.Password), HtmlHeader = context.CompileParameter(settings.HtmlHeader), HtmlFooter = context.CompileParameter(settings.HtmlFooter), MergingFiles = new SilverParameters() }; EntityCompactConversion.AddParameters(result.MergingFiles, settings.MergingFiles, context); return result; }
    /// <summary>
    /// Mirrors CompilePdf field by field, mapping MarginBotton back to MarginBottom. Merged files
    /// are added to the compact result's MergingFiles.
    /// </summary>
    private static ConvertorPdfCompactSettings DecompilePdf(ConvertorPdfSettings settings, IAction action, ActionFlowDecompilationContext context) { if (settings is null) return null; var result = new ConvertorPdfCompactSettings { MarginTop = DecompileSize(settings.MarginTop), MarginLeft = DecompileSize(settings.MarginLeft), MarginRight = DecompileSize(settings.MarginRight), MarginBottom = DecompileSize(settings.MarginBotton), Orientation = settings.Oriantation, EnableJavascript = settings.EnableJavascript, EnableHyperLink = settings.EnableHyperLink, PageSize = settings.PageSize, RenderOffline = settings.RenderOffline, Password = context.DecompileParameter(settings.Password, action), HtmlHeader = context.DecompileParameter(settings.HtmlHeader, action), HtmlFooter = context.DecompileParameter(settings.HtmlFooter, action) }; EntityCompactConversion.AddParameters(result.MergingFiles, settings.MergingFiles, action, context); return result; }
}
