using System;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters;

public sealed class DelayActionFlowNodeConverter : ActionFlowNodeConverter<DelayAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Delay;
    /// <summary>
    /// Only Seconds crosses over, as a plain value rather than a compiled parameter, and a missing
    /// delay section stops compilation instead of defaulting to zero.
    /// </summary>
    protected override DelayAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context) => new() { Seconds = (specification.Delay ?? throw new ActionFlowCompilationException("delay configuration is required.")).Seconds };
    protected override void DecompileAction(DelayAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context) => specification.Delay = new DelayActionCompactConfiguration { Seconds = action.Seconds };
}

public sealed class ReloadActionFlowNodeConverter : ActionFlowNodeConverter<ReloadAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Reload;
    protected override ReloadAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        // Reload carries no settings, so the section only has to be present; an empty
        // configuration object is enough to pass this check.
        if (specification.Reload == null) throw new ActionFlowCompilationException("reload configuration is required.");
        return new ReloadAction();
    }
    protected override void DecompileAction(ReloadAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context) => specification.Reload = new ReloadActionCompactConfiguration();
}

public sealed class LoadingActionFlowNodeConverter : ActionFlowNodeConverter<LoadingAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Loading;
    protected override LoadingAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        var configuration = specification.Loading ?? throw new ActionFlowCompilationException("loading configuration is required.");
        return new LoadingAction { IsLoading = configuration.IsLoading, LoadingText = context.CompileParameter(configuration.Text) };
    }
    protected override void DecompileAction(LoadingAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context) => specification.Loading = new LoadingActionCompactConfiguration { IsLoading = action.IsLoading, Text = context.DecompileParameter(action.LoadingText, action) };
}

public sealed class ToastActionFlowNodeConverter : ActionFlowNodeConverter<ToastAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Toast;
    protected override ToastAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        var configuration = specification.Toast ?? throw new ActionFlowCompilationException("toast configuration is required.");
        // Title and Message become parameters, while Type and NavigationUrl are copied into the
        // differently named ToastType and Navigation.
        return new ToastAction { Title = context.CompileParameter(configuration.Title), Message = context.CompileParameter(configuration.Message), ToastType = configuration.Type, Navigation = configuration.NavigationUrl };
    }
    protected override void DecompileAction(ToastAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context) => specification.Toast = new ToastActionCompactConfiguration { Title = context.DecompileParameter(action.Title, action), Message = context.DecompileParameter(action.Message, action), Type = action.ToastType, NavigationUrl = action.Navigation };
}

/// <summary>
/// Maps the NavigationAction to and from its compact navigation node.
/// </summary>
public sealed class NavigationActionFlowNodeConverter : ActionFlowNodeConverter<NavigationAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Navigation;
    protected override NavigationAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        var configuration = specification.Navigation ?? throw new ActionFlowCompilationException("navigation configuration is required.");
        // The URL is copied as a plain string, not compiled as a parameter, so it cannot refer to
        // flow values the way toast titles can.
        return new NavigationAction { Navigation = configuration.NavigationUrl };
    }
    protected override void DecompileAction(NavigationAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context) => specification.Navigation = new NavigationActionCompactConfiguration { NavigationUrl = action.Navigation };
}
public sealed class LoadFileActionFlowNodeConverter : ActionFlowNodeConverter<LoadFileAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.LoadFile;
    protected override LoadFileAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        var configuration = specification.LoadFile ?? throw new ActionFlowCompilationException("loadFile configuration is required.");
        // Path is the only field compiled as a parameter; the rest are copied under different
        // names, such as Type to LoadingFileType and DirectoryFilter to DirectoryFileFilter.
        var action = new LoadFileAction { LoadingFileType = configuration.Type, Path = context.CompileParameter(configuration.Path), DirectoryFileFilter = configuration.DirectoryFilter, FileType = configuration.FileType, PostSetupBreakpoint = configuration.PostSetupBreakpoint, CancelOnError = configuration.CancelOnError };
        EntityCompactConversion.AddParameters(action.Files, configuration.Files, context);
        return action;
    }
    protected override void DecompileAction(LoadFileAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context)
    {
        var configuration = new LoadFileActionCompactConfiguration { Type = action.LoadingFileType, Path = context.DecompileParameter(action.Path, action), DirectoryFilter = action.DirectoryFileFilter, FileType = action.FileType, PostSetupBreakpoint = action.PostSetupBreakpoint, CancelOnError = action.CancelOnError };
        // The Files collection is filled before the configuration is assigned, so
        // specification.LoadFile is set only after AddParameters returns.
        EntityCompactConversion.AddParameters(configuration.Files, action.Files, action, context); specification.LoadFile = configuration;
    }
    /// <summary>
    /// Maps output variables to compact source keys by their LocalName; for example, a variable
    /// named FileCollection yields "files", and any unlisted name falls back to the base converter.
    /// </summary>
    public override string GetSourceKey(IAction action, ActionVariableMeta variable) => variable.LocalName switch
    {
        "Data" => "fileData",
        "File" => "file",
        "FileCollection" => "files",
        "FileName" => "fileName",
        "DataType" => "dataType",
        _ => base.GetSourceKey(action, variable)
    };
}
public sealed class SaveFileActionFlowNodeConverter : ActionFlowNodeConverter<SaveFileAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.SaveFile;
    protected override SaveFileAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        var configuration = specification.SaveFile ?? throw new ActionFlowCompilationException("saveFile configuration is required.");
        // Path, FileName and FileData are parameters; the flags are renamed, Overwrite to
        // CanOverwrite and IncrementIfExists to CanIncrementIfExist.
        return new SaveFileAction { Path = context.CompileParameter(configuration.Path), FileName = context.CompileParameter(configuration.FileName), FileData = context.CompileParameter(configuration.FileData), CanOverwrite = configuration.Overwrite, CanIncrementIfExist = configuration.IncrementIfExists, CancelOnError = configuration.CancelOnError };
    }
    protected override void DecompileAction(SaveFileAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context) => specification.SaveFile = new SaveFileActionCompactConfiguration { Path = context.DecompileParameter(action.Path, action), FileName = context.DecompileParameter(action.FileName, action), FileData = context.DecompileParameter(action.FileData, action), Overwrite = action.CanOverwrite, IncrementIfExists = action.CanIncrementIfExist, CancelOnError = action.CancelOnError };
}
public sealed class DownloadActionFlowNodeConverter : ActionFlowNodeConverter<DownloadAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Download;
    protected override DownloadAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        var configuration = specification.Download ?? throw new ActionFlowCompilationException("download configuration is required.");
        // Same shape as the save node without a path or overwrite flags: both file fields are
        // parameters and CancelOnError is copied.
        return new DownloadAction { FileName = context.CompileParameter(configuration.FileName), FileData = context.CompileParameter(configuration.FileData), CancelOnError = configuration.CancelOnError };
    }
    protected override void DecompileAction(DownloadAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context) => specification.Download = new DownloadActionCompactConfiguration { FileName = context.DecompileParameter(action.FileName, action), FileData = context.DecompileParameter(action.FileData, action), CancelOnError = action.CancelOnError };
}

public sealed class ExportActionFlowNodeConverter : ActionFlowNodeConverter<ExportAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Export;
    protected override ExportAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        var configuration = specification.Export ?? throw new ActionFlowCompilationException("export configuration is required.");
        // TemplateParameters starts as a new empty collection so the AddParameters call below has
        // a target; folder and template names stay plain strings.
        var action = new ExportAction { FolderName = configuration.FolderName, TemplateName = configuration.TemplateName, TemplateParameters = new SilverParameters(), ExportType = configuration.Type, XsltOutputFormat = configuration.XsltOutputFormat, PostSetupBreakpoint = configuration.PostSetupBreakpoint, CancelOnError = configuration.CancelOnError };
        EntityCompactConversion.AddParameters(action.TemplateParameters, configuration.Parameters, context); return action;
    }
    protected override void DecompileAction(ExportAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context)
    {
        var configuration = new ExportActionCompactConfiguration { FolderName = action.FolderName, TemplateName = action.TemplateName, Type = action.ExportType, XsltOutputFormat = action.XsltOutputFormat, PostSetupBreakpoint = action.PostSetupBreakpoint, CancelOnError = action.CancelOnError };
        // As with load-file, the parameters are filled before the configuration is put on the
        // specification.
        EntityCompactConversion.AddParameters(configuration.Parameters, action.TemplateParameters, action, context); specification.Export = configuration;
    }
    /// <summary>
    /// Only the ExportResult variable is renamed, to "result"; other variables use the base key.
    /// </summary>
    public override string GetSourceKey(IAction action, ActionVariableMeta variable) => variable.LocalName == "ExportResult" ? "result" : base.GetSourceKey(action, variable);
}
