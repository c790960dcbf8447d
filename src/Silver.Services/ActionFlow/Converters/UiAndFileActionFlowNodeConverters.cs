using System;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters;

public sealed class DelayActionFlowNodeConverter : ActionFlowNodeConverter<DelayAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Delay;
    protected override DelayAction CompileAction(ActionCompactNodeSpecification s, ActionFlowCompilationContext c) => new() { Seconds = (s.Delay ?? throw new ActionFlowCompilationException("delay configuration is required.")).Seconds };
    protected override void DecompileAction(DelayAction a, ActionCompactNodeSpecification s, ActionFlowDecompilationContext c) => s.Delay = new DelayActionCompactConfiguration { Seconds = a.Seconds };
}

public sealed class ReloadActionFlowNodeConverter : ActionFlowNodeConverter<ReloadAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Reload;
    protected override ReloadAction CompileAction(ActionCompactNodeSpecification s, ActionFlowCompilationContext c)
    {
        if (s.Reload == null) throw new ActionFlowCompilationException("reload configuration is required.");
        return new ReloadAction();
    }
    protected override void DecompileAction(ReloadAction a, ActionCompactNodeSpecification s, ActionFlowDecompilationContext c) => s.Reload = new ReloadActionCompactConfiguration();
}

public sealed class LoadingActionFlowNodeConverter : ActionFlowNodeConverter<LoadingAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Loading;
    protected override LoadingAction CompileAction(ActionCompactNodeSpecification s, ActionFlowCompilationContext c)
    {
        var cfg = s.Loading ?? throw new ActionFlowCompilationException("loading configuration is required.");
        return new LoadingAction { IsLoading = cfg.IsLoading, LoadingText = c.CompileParameter(cfg.Text) };
    }
    protected override void DecompileAction(LoadingAction a, ActionCompactNodeSpecification s, ActionFlowDecompilationContext c) => s.Loading = new LoadingActionCompactConfiguration { IsLoading = a.IsLoading, Text = c.DecompileParameter(a.LoadingText, a) };
}

public sealed class ToastActionFlowNodeConverter : ActionFlowNodeConverter<ToastAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Toast;
    protected override ToastAction CompileAction(ActionCompactNodeSpecification s, ActionFlowCompilationContext c)
    {
        var cfg = s.Toast ?? throw new ActionFlowCompilationException("toast configuration is required.");
        return new ToastAction { Title = c.CompileParameter(cfg.Title), Message = c.CompileParameter(cfg.Message), ToastType = cfg.Type, Navigation = cfg.NavigationUrl };
    }
    protected override void DecompileAction(ToastAction a, ActionCompactNodeSpecification s, ActionFlowDecompilationContext c) => s.Toast = new ToastActionCompactConfiguration { Title = c.DecompileParameter(a.Title, a), Message = c.DecompileParameter(a.Message, a), Type = a.ToastType, NavigationUrl = a.Navigation };
}

/// <summary>
/// Maps the NavigationAction to and from its compact navigation node.
/// </summary>
public sealed class NavigationActionFlowNodeConverter : ActionFlowNodeConverter<NavigationAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Navigation;
    protected override NavigationAction CompileAction(ActionCompactNodeSpecification s, ActionFlowCompilationContext c)
    {
        var cfg = s.Navigation ?? throw new ActionFlowCompilationException("navigation configuration is required.");
        return new NavigationAction { Navigation = cfg.NavigationUrl };
    }
    protected override void DecompileAction(NavigationAction a, ActionCompactNodeSpecification s, ActionFlowDecompilationContext c) => s.Navigation = new NavigationActionCompactConfiguration { NavigationUrl = a.Navigation };
}
public sealed class LoadFileActionFlowNodeConverter : ActionFlowNodeConverter<LoadFileAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.LoadFile;
    protected override LoadFileAction CompileAction(ActionCompactNodeSpecification s, ActionFlowCompilationContext c)
    {
        var configuration = s.LoadFile ?? throw new ActionFlowCompilationException("loadFile configuration is required.");
        var action = new LoadFileAction { LoadingFileType = configuration.Type, Path = c.CompileParameter(configuration.Path), DirectoryFileFilter = configuration.DirectoryFilter, FileType = configuration.FileType, PostSetupBreakpoint = configuration.PostSetupBreakpoint, CancelOnError = configuration.CancelOnError };
        EntityCompactConversion.AddParameters(action.Files, configuration.Files, c);
        return action;
    }
    protected override void DecompileAction(LoadFileAction a, ActionCompactNodeSpecification s, ActionFlowDecompilationContext c)
    {
        var configuration = new LoadFileActionCompactConfiguration { Type = a.LoadingFileType, Path = c.DecompileParameter(a.Path, a), DirectoryFilter = a.DirectoryFileFilter, FileType = a.FileType, PostSetupBreakpoint = a.PostSetupBreakpoint, CancelOnError = a.CancelOnError };
        EntityCompactConversion.AddParameters(configuration.Files, a.Files, a, c); s.LoadFile = configuration;
    }
    public override string GetSourceKey(IAction a, ActionVariableMeta v) => v.LocalName switch
    {
        "Data" => "fileData",
        "File" => "file",
        "FileCollection" => "files",
        "FileName" => "fileName",
        "DataType" => "dataType",
        _ => base.GetSourceKey(a, v)
    };
}
public sealed class SaveFileActionFlowNodeConverter : ActionFlowNodeConverter<SaveFileAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.SaveFile;
    protected override SaveFileAction CompileAction(ActionCompactNodeSpecification s, ActionFlowCompilationContext c)
    {
        var cfg = s.SaveFile ?? throw new ActionFlowCompilationException("saveFile configuration is required.");
        return new SaveFileAction { Path = c.CompileParameter(cfg.Path), FileName = c.CompileParameter(cfg.FileName), FileData = c.CompileParameter(cfg.FileData), CanOverwrite = cfg.Overwrite, CanIncrementIfExist = cfg.IncrementIfExists, CancelOnError = cfg.CancelOnError };
    }
    protected override void DecompileAction(SaveFileAction a, ActionCompactNodeSpecification s, ActionFlowDecompilationContext c) => s.SaveFile = new SaveFileActionCompactConfiguration { Path = c.DecompileParameter(a.Path, a), FileName = c.DecompileParameter(a.FileName, a), FileData = c.DecompileParameter(a.FileData, a), Overwrite = a.CanOverwrite, IncrementIfExists = a.CanIncrementIfExist, CancelOnError = a.CancelOnError };
}
public sealed class DownloadActionFlowNodeConverter : ActionFlowNodeConverter<DownloadAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Download;
    protected override DownloadAction CompileAction(ActionCompactNodeSpecification s, ActionFlowCompilationContext c)
    {
        var cfg = s.Download ?? throw new ActionFlowCompilationException("download configuration is required.");
        return new DownloadAction { FileName = c.CompileParameter(cfg.FileName), FileData = c.CompileParameter(cfg.FileData), CancelOnError = cfg.CancelOnError };
    }
    protected override void DecompileAction(DownloadAction a, ActionCompactNodeSpecification s, ActionFlowDecompilationContext c) => s.Download = new DownloadActionCompactConfiguration { FileName = c.DecompileParameter(a.FileName, a), FileData = c.DecompileParameter(a.FileData, a), CancelOnError = a.CancelOnError };
}

public sealed class ExportActionFlowNodeConverter : ActionFlowNodeConverter<ExportAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Export;
    protected override ExportAction CompileAction(ActionCompactNodeSpecification s, ActionFlowCompilationContext c)
    {
        var cfg = s.Export ?? throw new ActionFlowCompilationException("export configuration is required.");
        var action = new ExportAction { FolderName = cfg.FolderName, TemplateName = cfg.TemplateName, TemplateParameters = new SilverParameters(), ExportType = cfg.Type, XsltOutputFormat = cfg.XsltOutputFormat, PostSetupBreakpoint = cfg.PostSetupBreakpoint, CancelOnError = cfg.CancelOnError };
        EntityCompactConversion.AddParameters(action.TemplateParameters, cfg.Parameters, c); return action;
    }
    protected override void DecompileAction(ExportAction a, ActionCompactNodeSpecification s, ActionFlowDecompilationContext c)
    {
        var cfg = new ExportActionCompactConfiguration { FolderName = a.FolderName, TemplateName = a.TemplateName, Type = a.ExportType, XsltOutputFormat = a.XsltOutputFormat, PostSetupBreakpoint = a.PostSetupBreakpoint, CancelOnError = a.CancelOnError };
        EntityCompactConversion.AddParameters(cfg.Parameters, a.TemplateParameters, a, c); s.Export = cfg;
    }
    public override string GetSourceKey(IAction a, ActionVariableMeta v) => v.LocalName == "ExportResult" ? "result" : base.GetSourceKey(a, v);
}
