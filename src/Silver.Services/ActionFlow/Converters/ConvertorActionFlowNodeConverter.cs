using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;
using Silver.Models.Template;

namespace Silver.Services.ActionFlow.Converters;

public sealed class ConvertorActionFlowNodeConverter : ActionFlowNodeConverter<ConvertorAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Convertor;

    protected override ConvertorAction CompileAction(ActionCompactNodeSpecification s, ActionFlowCompilationContext c)
    {
        ConvertorActionCompactConfiguration cfg = s.Convertor ?? throw new ActionFlowCompilationException("convertor configuration is required.");
        var v = c.ResolveAlias(cfg.InputAlias);
        ConvertorAction a = new ConvertorAction { InputType = cfg.InputType, FileName = cfg.FileName, FileType = cfg.FileType, VariableName = v.ID, VariableId = v.ID, ImageType = cfg.ImageType, OutputType = cfg.OutputType, ImageSettings = CompileImage(cfg.Image), ZipSettings = CompileArchive(cfg.Archive, c), PdfSettings = CompilePdf(cfg.Pdf, c), PostSetupBreakpoint = cfg.PostSetupBreakpoint, CancelOnError = cfg.CancelOnError };
        return a;
    }

    protected override void DecompileAction(ConvertorAction a, ActionCompactNodeSpecification s, ActionFlowDecompilationContext c) => s.Convertor = new ConvertorActionCompactConfiguration { InputType = a.InputType, FileName = a.FileName, FileType = a.FileType, InputAlias = c.ResolveAliasById(a, string.IsNullOrWhiteSpace(a.VariableName) ? a.VariableId : a.VariableName), ImageType = a.ImageType, OutputType = a.OutputType, Image = DecompileImage(a.ImageSettings), Archive = DecompileArchive(a.ZipSettings, a, c), Pdf = DecompilePdf(a.PdfSettings, a, c), PostSetupBreakpoint = a.PostSetupBreakpoint, CancelOnError = a.CancelOnError };

    public override string GetSourceKey(IAction a, ActionVariableMeta v) => v.LocalName switch { "FileData" => "result", "DataType" => "dataType", _ => base.GetSourceKey(a, v) };

    private static ConvertorImageSettings CompileImage(ConvertorImageCompactSettings x) => x is null ? null : new ConvertorImageSettings { Height = CompileSize(x.Height), Width = CompileSize(x.Width), AspectRation = x.PreserveAspectRatio, Quality = x.Quality, ImagePositioning = x.Positioning };
    private static ConvertorImageCompactSettings DecompileImage(ConvertorImageSettings x) => x is null ? null : new ConvertorImageCompactSettings { Height = DecompileSize(x.Height), Width = DecompileSize(x.Width), PreserveAspectRatio = x.AspectRation, Quality = x.Quality, Positioning = x.ImagePositioning };
    private static Sizing CompileSize(ActionCompactSizing x) => x is null ? null : new Sizing { Value = x.Value, Type = x.Unit };
    private static ActionCompactSizing DecompileSize(Sizing x) => x is null ? null : new ActionCompactSizing { Value = x.Value, Unit = x.Type };
    private static ConvertorZipSettings CompileArchive(ConvertorZipCompactSettings x, ActionFlowCompilationContext c) { if (x is null) return null; var a = new ConvertorZipSettings { ArchiveType = x.ArchiveType }; EntityCompactConversion.AddParameters(a.Files, x.Files, c); return a; }
    private static ConvertorZipCompactSettings DecompileArchive(ConvertorZipSettings x, IAction a, ActionFlowDecompilationContext c) { if (x is null) return null; var b = new ConvertorZipCompactSettings { ArchiveType = x.ArchiveType }; EntityCompactConversion.AddParameters(b.Files, x.Files, a, c); return b; }
    private static ConvertorPdfSettings CompilePdf(ConvertorPdfCompactSettings x, ActionFlowCompilationContext c) { if (x is null) return null; var a = new ConvertorPdfSettings { MarginTop = CompileSize(x.MarginTop), MarginLeft = CompileSize(x.MarginLeft), MarginRight = CompileSize(x.MarginRight), MarginBotton = CompileSize(x.MarginBottom), Oriantation = x.Orientation, EnableJavascript = x.EnableJavascript, EnableHyperLink = x.EnableHyperLink, PageSize = x.PageSize, RenderOffline = x.RenderOffline, Password = c.CompileParameter(x.Password), HtmlHeader = c.CompileParameter(x.HtmlHeader), HtmlFooter = c.CompileParameter(x.HtmlFooter), MergingFiles = new SilverParameters() }; EntityCompactConversion.AddParameters(a.MergingFiles, x.MergingFiles, c); return a; }
    private static ConvertorPdfCompactSettings DecompilePdf(ConvertorPdfSettings x, IAction a, ActionFlowDecompilationContext c) { if (x is null) return null; var b = new ConvertorPdfCompactSettings { MarginTop = DecompileSize(x.MarginTop), MarginLeft = DecompileSize(x.MarginLeft), MarginRight = DecompileSize(x.MarginRight), MarginBottom = DecompileSize(x.MarginBotton), Orientation = x.Oriantation, EnableJavascript = x.EnableJavascript, EnableHyperLink = x.EnableHyperLink, PageSize = x.PageSize, RenderOffline = x.RenderOffline, Password = c.DecompileParameter(x.Password, a), HtmlHeader = c.DecompileParameter(x.HtmlHeader, a), HtmlFooter = c.DecompileParameter(x.HtmlFooter, a) }; EntityCompactConversion.AddParameters(b.MergingFiles, x.MergingFiles, a, c); return b; }
}
