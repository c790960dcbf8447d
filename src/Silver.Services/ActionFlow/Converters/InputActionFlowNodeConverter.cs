using System;
using System.Collections.Generic;
using System.Linq;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters;

/// <summary>
/// Converts between compact input-step fields and the existing input action form.
/// </summary>
public sealed class InputActionFlowNodeConverter : ActionFlowNodeConverter<InputAction>
{
    /// <summary>
    /// Compact branch name used for the secondary form action.
    /// </summary>
    public const string CancelBranchName = "cancel";

    /// <summary>
    /// Gets the supported compact node type.
    /// </summary>
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.Input;

    /// <summary>
    /// Builds an input action from compact field declarations.
    /// </summary>
    /// <param name="specification">Compact input specification.</param>
    /// <param name="context">Owning workflow compilation context.</param>
    /// <returns>A validated input action.</returns>
    protected override InputAction CompileAction(
        ActionCompactNodeSpecification specification,
        ActionFlowCompilationContext context)
    {
        // A missing input block is rejected up front, so every later step can read
        // configuration.Fields and the display settings without null checks on the block itself.
        var configuration = specification.Input ??
            throw new ActionFlowCompilationException($"Input action '{specification.Name}' requires an 'input' configuration.");

        // Blank names are skipped here and rejected in the loop below, so a list with both a
        // duplicate and a blank name reports the duplicate first. Names are compared ordinally:
        // "Email" and "email" are distinct, but fields named a, b, a form a group "a" of two and
        // fail on 'a'.
        var duplicateField = configuration.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Name))
            .GroupBy(field => field.Name, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicateField is not null)
        {
            throw new ActionFlowCompilationException(
                $"Input action '{specification.Name}' contains duplicate field '{duplicateField.Key}'.");
        }

        // The compact cancel button and cancel label map to the action's discard style and
        // second-action label. The cancel branch target is not set here; SetBranch assigns it when
        // the branch is connected.
        var action = new InputAction
        {
            Label = context.CompileParameter(configuration.Label),
            Class = configuration.CssClass,
            Title = context.CompileParameter(configuration.Title),
            Message = context.CompileParameter(configuration.Message),
            ConfirmButtonStyle = ActionFlowConversion.CompileButton(configuration.ConfirmButton),
            DiscardButtonStyle = ActionFlowConversion.CompileButton(configuration.CancelButton),
            FirstActionLabel = configuration.ConfirmLabel,
            SecondActionLabel = configuration.CancelLabel,
            CancelOnError = configuration.CancelOnError
        };

        // Parameters are added in the order the fields are declared. An exception on any field
        // ends compilation, and the partly built action is dropped.
        foreach (var field in configuration.Fields)
        {
            if (string.IsNullOrWhiteSpace(field.Name))
            {
                throw new ActionFlowCompilationException(
                    $"Input action '{specification.Name}' contains an unnamed field.");
            }

            // The input type is resolved once and reused, because both the settings block and the
            // initial value depend on it.
            var inputType = ActionFlowConversion.CompileInputType(field.Type);
            // Each parameter gets a new ID from the context's generator. GetSourceKey later finds
            // the parameter by comparing saved variable metadata against this ID.
            var parameter = new InputActionParameter
            {
                Id = context.IdGenerator.NewId(),
                Name = field.Name,
                Class = field.CssClass,
                IsRequired = field.Required,
                PlaceHolder = context.CompileParameter(field.Placeholder),
                PlaceHolderDisplay = field.PlaceholderDisplay,
                Label = context.CompileParameter(field.Label),
                LabelDisplay = field.LabelDisplay,
                InputType = inputType,
                IsRange = field.Range,
                ReadOnly = field.ReadOnly,
                PredefinedValue = context.CompileParameter(field.Default),
                InputSettings = CompileSettings(field, inputType, context)
            };
            // This is set after the initializer because GetInitialValue reads the PredefinedValue
            // and InputType assigned above.
            parameter.InputValue = GetInitialValue(parameter);
            action.InputParameters.Add(parameter);
        }

        return action;
    }

    /// <summary>
    /// Converts an input action back to compact form fields.
    /// </summary>
    /// <param name="action">Input action to decompile.</param>
    /// <param name="specification">Target compact node specification.</param>
    /// <param name="context">Decompilation context used for aliases and parameters.</param>
    protected override void DecompileAction(
        InputAction action,
        ActionCompactNodeSpecification specification,
        ActionFlowDecompilationContext context)
    {
        var configuration = new InputActionCompactConfiguration
        {
            Label = context.DecompileParameter(action.Label, action),
            CssClass = action.Class,
            Title = context.DecompileParameter(action.Title, action),
            Message = context.DecompileParameter(action.Message, action),
            ConfirmButton = ActionFlowConversion.DecompileButton(action.ConfirmButtonStyle),
            CancelButton = ActionFlowConversion.DecompileButton(action.DiscardButtonStyle),
            ConfirmLabel = action.FirstActionLabel,
            CancelLabel = action.SecondActionLabel,
            CancelOnError = action.CancelOnError
        };

        foreach (var parameter in action.InputParameters)
        {
            var field = new InputFieldCompactSpecification
            {
                Name = parameter.Name,
                CssClass = parameter.Class,
                Required = parameter.IsRequired,
                Placeholder = context.DecompileParameter(parameter.PlaceHolder, action),
                PlaceholderDisplay = parameter.PlaceHolderDisplay,
                Label = context.DecompileParameter(parameter.Label, action),
                LabelDisplay = parameter.LabelDisplay,
                Type = ActionFlowConversion.DecompileInputType(parameter.InputType),
                Range = parameter.IsRange,
                ReadOnly = parameter.ReadOnly,
                Default = context.DecompileParameter(parameter.PredefinedValue, action)
            };
            // Settings are chosen by their runtime type, not by parameter.InputType, so the
            // compact block written matches whatever settings object the parameter actually holds.
            DecompileSettings(parameter.InputSettings, field, action, context);
            configuration.Fields.Add(field);
        }

        // Replaces any input configuration already on the specification instead of merging into
        // it.
        specification.Input = configuration;
    }

    /// <summary>
    /// Resolves variables generated by an input step.
    /// </summary>
    /// <param name="action">Input action being connected.</param>
    /// <param name="variable">Saved source variable metadata.</param>
    /// <returns>Source key for the generated variable.</returns>
    public override string? GetSourceKey(IAction action, ActionVariableMeta variable)
    {
        // Non-input actions keep the base key resolution unchanged.
        if (action is not InputAction input)
        {
            return base.GetSourceKey(action, variable);
        }

        // Looks up the generated variable by the parameter ID saved in its metadata. If no
        // parameter has that ID, resolution falls back to the base behaviour.
        var parameter = input.InputParameters.FirstOrDefault(candidate =>
            candidate.Id == variable.ParameterId);
        if (parameter is null)
        {
            return base.GetSourceKey(action, variable);
        }

        // Keys are the parameter name plus a suffix. For a field named "Amount", "Range" or
        // "NewVariableEnd" gives "AmountEnd", "Data" gives "AmountData", "File" gives
        // "AmountFile", and any other variable gives "Amount".
        return variable.Variable switch
        {
            "Range" or "NewVariableEnd" =>
                parameter.Name + "End",
            "Data" => parameter.Name + "Data",
            "File" => parameter.Name + "File",
            _ => parameter.Name
        };
    }

    /// <summary>
    /// Connects the compact cancel branch to the existing secondary button.
    /// </summary>
    /// <param name="action">Input action.</param>
    /// <param name="branchName">Name of the connected branch.</param>
    /// <param name="branch">Connected action.</param>
    public override void SetBranch(IAction action, string branchName, IAction? branch)
    {
        // The branch name comparison ignores case, so "Cancel" also binds to the secondary action.
        // Other branch names, and actions that are not inputs, are left to the base converter.
        if (action is not InputAction input || !string.Equals(branchName, CancelBranchName, StringComparison.OrdinalIgnoreCase))
        {
            base.SetBranch(action, branchName, branch);
            return;
        }

        // A null branch clears the secondary action target.
        input.SecondAction = branch;
    }

    /// <summary>
    /// Exposes the cancel branch as compact branch data.
    /// </summary>
    /// <param name="action">Input action.</param>
    /// <returns>Saved secondary button target.</returns>
    public override IEnumerable<KeyValuePair<string, IAction>> GetBranches(IAction action)
    {
        // Yields at most one entry, under the same name SetBranch accepts, and only when a
        // secondary target is set.
        if (action is InputAction input && input.SecondAction is not null)
        {
            yield return new KeyValuePair<string, IAction>(CancelBranchName, input.SecondAction);
        }
    }

    /// <summary>
    /// Returns settings for the listed input types, or null for any other type. When the compact
    /// field omits the matching settings block, a default-constructed block is used, so those types
    /// still get a non-null settings object.
    /// </summary>
    private static IInputSettings? CompileSettings(
        InputFieldCompactSpecification field,
        InputActionTypes inputType,
        ActionFlowCompilationContext context)
    {
        switch (inputType)
        {
            // Integer and decimal inputs share one numeric settings shape. Minimum and maximum go
            // through parameter compilation, while the dynamic flags are copied as given.
            case InputActionTypes.NumericInput or InputActionTypes.DecimalInput:
                var numeric = field.Numeric ?? new NumericInputCompactSettings();
                return new InputNumericSettings
                {
                    UseDynamicMin = numeric.DynamicMinimum,
                    Min = context.CompileParameter(numeric.Minimum),
                    UseDynamicMax = numeric.DynamicMaximum,
                    Max = context.CompileParameter(numeric.Maximum),
                    Format = numeric.Format,
                    ShowSpinner = numeric.ShowSpinner,
                    DecimalPlace = numeric.DecimalPlaces,
                    IncrementNumber = numeric.Increment,
                    IsCurrency = numeric.Currency
                };
            // Date bounds are compiled as parameters just like numeric bounds, and the edit and
            // week-number options are copied as given.
            case InputActionTypes.CalendarInput:
                var date = field.Date ?? new DateInputCompactSettings();
                return new DateInputSettings
                {
                    UseDynamicMinimumDate = date.DynamicMinimum,
                    Min = context.CompileParameter(date.Minimum),
                    UseDynamicMaximumDate = date.DynamicMaximum,
                    Max = context.CompileParameter(date.Maximum),
                    AllowEdit = date.AllowEdit,
                    ShowWeekNumber = date.ShowWeekNumber
                };
            // Drop-down, button-group and list inputs all take their options from the same source
            // settings.
            case InputActionTypes.DropDownInput or InputActionTypes.ButtonGroupInput or InputActionTypes.ListInput:
                var source = field.Source ?? new SourceInputCompactSettings();
                // A blank or whitespace alias leaves the target variable null. Otherwise the
                // context resolves the alias, and both its ID and its type are read below.
                var targetVariable = string.IsNullOrWhiteSpace(source.TargetAlias)
                    ? null
                    : context.ResolveAlias(source.TargetAlias);
                // Options are copied into a new ordinal dictionary, so later changes to the
                // compact map do not reach the action. An explicit incoming type takes precedence;
                // otherwise the resolved target's type is used, and it is null when there is no
                // alias.
                return new SourceBaseSettings
                {
                    OptionsList = source.Options is null
                        ? new Dictionary<string, string>()
                        : new Dictionary<string, string>(source.Options, StringComparer.Ordinal),
                    TargetVariable = targetVariable?.ID,
                    DataTableIdColumn = source.DataTableIdColumn,
                    DataTableTextColumn = source.DataTableTextColumn,
                    LookupName = source.Lookup,
                    SourceType = source.SourceType,
                    IsMultiSelect = source.MultiSelect,
                    EnableVirtualization = source.Virtualization,
                    AllowFilering = source.Filtering,
                    AllowCustomValue = source.CustomValue,
                    IncomingVariableType = source.IncomingType ?? targetVariable?.Type
                };
            // File uploads copy extensions, size and the multiple-files flag directly, with no
            // parameter compilation.
            case InputActionTypes.FileUploadInput:
                var file = field.File ?? new FileInputCompactSettings();
                return new FileUploadInputSettings
                {
                    FileExtensions = file.Extensions,
                    FileSize = file.Size,
                    AllowMultipleFiles = file.Multiple
                };
            // These text-like types share one settings shape. Any input type not listed in this
            // switch falls to the default case and gets no settings.
            case InputActionTypes.TextInput or InputActionTypes.EmailInput or InputActionTypes.PasswordInput or
                 InputActionTypes.ColorInput or InputActionTypes.CreditCardInput or InputActionTypes.ExpiryDateInput or
                 InputActionTypes.HiddenInput or InputActionTypes.MaskedInput or
                 InputActionTypes.MultiTextPhoneInput or InputActionTypes.RichtextEditorInput or
                 InputActionTypes.MultilineTextInput:
                var text = field.Text ?? new TextInputCompactSettings();
                // A null toolbar or validation list becomes an empty list. Each compact
                // validation's Message is mapped to ErrorMessage.
                return new InputTextSettings
                {
                    MaskedFormat = text.Mask,
                    MaxLength = text.MaximumLength,
                    RichtextEditorToolbar = text.Toolbar?.ToList() ?? new List<string>(),
                    ExpressionValidations = text.Validations?.Select(validation => new ExpressionValidation
                    {
                        Expression = validation.Expression,
                        ErrorMessage = validation.Message
                    }).ToList() ?? new List<ExpressionValidation>()
                };
            default:
                return null;
        }
    }

    /// <summary>
    /// Fills at most one compact settings block on the field. A null settings object leaves the
    /// field without one, and a settings type with no case below raises a compilation exception
    /// naming that type.
    /// </summary>
    private static void DecompileSettings(
        IInputSettings? settings,
        InputFieldCompactSpecification field,
        IAction action,
        ActionFlowDecompilationContext context)
    {
        switch (settings)
        {
            case InputNumericSettings numeric:
                field.Numeric = new NumericInputCompactSettings
                {
                    DynamicMinimum = numeric.UseDynamicMin,
                    Minimum = context.DecompileParameter(numeric.Min, action),
                    DynamicMaximum = numeric.UseDynamicMax,
                    Maximum = context.DecompileParameter(numeric.Max, action),
                    Format = numeric.Format,
                    ShowSpinner = numeric.ShowSpinner,
                    DecimalPlaces = numeric.DecimalPlace,
                    Increment = numeric.IncrementNumber,
                    Currency = numeric.IsCurrency
                };
                break;
            case InputTextSettings text:
                field.Text = new TextInputCompactSettings
                {
                    Mask = text.MaskedFormat,
                    MaximumLength = text.MaxLength,
                    Toolbar = text.RichtextEditorToolbar?.ToList() ?? new List<string>(),
                    Validations = text.ExpressionValidations?.Select(validation => new InputValidationCompactSpecification
                    {
                        Expression = validation.Expression,
                        Message = validation.ErrorMessage
                    }).ToList() ?? new List<InputValidationCompactSpecification>()
                };
                break;
            case DateInputSettings date:
                field.Date = new DateInputCompactSettings
                {
                    DynamicMinimum = date.UseDynamicMinimumDate,
                    Minimum = context.DecompileParameter(date.Min, action),
                    DynamicMaximum = date.UseDynamicMaximumDate,
                    Maximum = context.DecompileParameter(date.Max, action),
                    AllowEdit = date.AllowEdit,
                    ShowWeekNumber = date.ShowWeekNumber
                };
                break;
            case SourceBaseSettings source:
                field.Source = new SourceInputCompactSettings
                {
                    Options = source.OptionsList is null
                        ? new SortedDictionary<string, string>(StringComparer.Ordinal)
                        : new SortedDictionary<string, string>(source.OptionsList, StringComparer.Ordinal),
                    TargetAlias = context.ResolveAliasById(action, source.TargetVariable),
                    DataTableIdColumn = source.DataTableIdColumn,
                    DataTableTextColumn = source.DataTableTextColumn,
                    Lookup = source.LookupName,
                    SourceType = source.SourceType,
                    MultiSelect = source.IsMultiSelect,
                    Virtualization = source.EnableVirtualization,
                    Filtering = source.AllowFilering,
                    CustomValue = source.AllowCustomValue,
                    IncomingType = source.IncomingVariableType
                };
                break;
            case FileUploadInputSettings file:
                field.File = new FileInputCompactSettings
                {
                    Extensions = file.FileExtensions,
                    Size = file.FileSize,
                    Multiple = file.AllowMultipleFiles
                };
                break;
            // Parameters without settings, such as types that compiled to null, produce no
            // settings block.
            case null:
                break;
            default:
                throw new ActionFlowCompilationException(
                    $"Input settings '{settings.GetType().Name}' are not supported.");
        }
    }

    /// <summary>
    /// Derives a parameter's starting value from its predefined value according to the input type,
    /// with a fallback for each type when the value is missing or cannot be parsed.
    /// </summary>
    private static object GetInitialValue(InputActionParameter parameter)
    {
        var predefined = parameter.PredefinedValue;
        // Numeric prefers IntValue, then parses Value: "42" gives 42, "abc" gives 0. Decimal does
        // the same with DoubleValue and double.TryParse, which uses the current culture. Calendar
        // falls back to DateTime.MinValue. Checkboxes are true only for text that bool.TryParse
        // reads as true, ignoring case, so "True" gives true and "yes" gives false. Every other
        // type returns Value, or an empty string when Value is null.
        return parameter.InputType switch
        {
            InputActionTypes.NumericInput => predefined.IntValue ??
                (int.TryParse(predefined.Value, out var number) ? number : 0),
            InputActionTypes.DecimalInput => predefined.DoubleValue ??
                (double.TryParse(predefined.Value, out var number) ? number : 0d),
            InputActionTypes.CalendarInput => predefined.DateTimeValue ?? DateTime.MinValue,
            InputActionTypes.CheckBoxInput or InputActionTypes.SingleCheckBoxInput =>
                bool.TryParse(predefined.Value, out var boolValue) && boolValue,
            _ => (object?)predefined.Value ?? string.Empty
        };
    }
}
