/*
 * Models a form action that asks the user for values, with a parameter class per field and
 * settings classes for numeric, date, option-list, upload and text fields. GetLocalVariables turns
 * each field into outputs whose type comes from the field's InputType and settings. Field gives
 * each output an id built from the action id, the field id and a role suffix, so the outputs of
 * one field stay distinct. Validate reports unnamed and duplicate fields, and
 * GetVariableReferences reports the source variable of each option-list field.
 */
using Silver.Core;
using Silver.Models.SilverModels;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Silver.Models.Actions;

// Asks the user for values; each field becomes a variable.
public class InputAction : FormAction
{
    public SilverParameter Label { get; set; }

    // The evaluated label while the form is shown.
    [JsonIgnore, XmlIgnore]
    public string LabelDisplay { get; set; }

    public SilverParameter Title { get; set; }

    public SilverParameter Message { get; set; }

    public string Class { get; set; }

    public SilverButtonStyle ConfirmButtonStyle { get; set; }

    public SilverButtonStyle DiscardButtonStyle { get; set; }

    public List<InputActionParameter> InputParameters { get; set; } = new();

    // Per field: its value; the end of a range; for uploads also the data and the file.
    public override List<ActionVariableMeta> GetLocalVariables()
    {
        List<ActionVariableMeta> variables = base.GetLocalVariables();
        foreach (InputActionParameter parameter in InputParameters)
        {
            ActionVariableTypes type = GetVariableType(parameter);
            // Every field gets its main output under its own name with role "Value".
            variables.Add(Field(parameter, parameter.Name, "Value", type));
            // A range adds an end output of the same type; field "Due" gives "Due" and "DueEnd".
            if (parameter.IsRange)
            {
                variables.Add(Field(parameter, parameter.Name + "End", "NewVariableEnd", type));
            }

            // Upload fields add Data and File outputs; field "Doc" gives "DocData" and "DocFile".
            if (parameter.InputType is InputActionTypes.FileUploadInput or InputActionTypes.FileUpload)
            {
                variables.Add(Field(parameter, parameter.Name + "Data", "Data", ActionVariableTypes.Data));
                variables.Add(Field(parameter, parameter.Name + "File", "File", ActionVariableTypes.File));
            }
        }

        return variables;
    }

    protected override Errors Validate()
    {
        Errors errors = base.Validate();
        // Any number of unnamed fields adds just one error.
        if (InputParameters.Any(parameter => string.IsNullOrWhiteSpace(parameter.Name)))
        {
            errors.Add(Problem("every field needs a name."));
        }

        // Names are compared ordinally, so "Name" and "name" differ. Each repeated name yields one
        // error however often it repeats, and unnamed fields are left out so they are not reported
        // twice.
        foreach (string duplicate in InputParameters.Where(parameter => !string.IsNullOrWhiteSpace(parameter.Name))
                     .GroupBy(parameter => parameter.Name, StringComparer.Ordinal)
                     .Where(group => group.Count() > 1)
                     .Select(group => group.Key))
        {
            errors.Add(Problem($"field '{duplicate}' is declared more than once."));
        }

        return errors;
    }

    /// <summary>
    /// Only fields whose settings are SourceBaseSettings are reported, under the field name plus "
    /// source", even when TargetVariable is empty.
    /// </summary>
    protected override IEnumerable<(string Field, string VariableId)> GetVariableReferences() => InputParameters
        .Where(parameter => parameter.InputSettings is SourceBaseSettings)
        .Select(parameter => (parameter.Name + " source", ((SourceBaseSettings)parameter.InputSettings).TargetVariable));

    private ActionVariableMeta Field(InputActionParameter parameter, string name, string variable, ActionVariableTypes type)
    {
        ActionVariableMeta meta = Local(name, variable, type);
        // The id replaces whatever Local set. For action "A1", field "f2" and role "Value" it is
        // "A1:f2:Value". The roles Value, NewVariableEnd, Data and File keep one field's outputs
        // apart.
        meta.ID = ActionId + ":" + parameter.Id + ":" + variable;
        meta.ParameterId = parameter.Id;
        return meta;
    }

    /// <summary>
    /// An upload is File only with FileUploadInputSettings allowing multiple files, and Attachment
    /// otherwise, including when the settings are null or of another type. The multi-select guard
    /// applies to every type not matched before it, which then gives Strings; everything else gives
    /// String.
    /// </summary>
    private static ActionVariableTypes GetVariableType(InputActionParameter parameter) => parameter.InputType switch
    {
        InputActionTypes.NumericInput or InputActionTypes.DecimalInput or InputActionTypes.Integer or InputActionTypes.Decimal
            => ActionVariableTypes.Number,
        InputActionTypes.CalendarInput or InputActionTypes.Calendar or InputActionTypes.DateTimePicker => ActionVariableTypes.DateTime,
        InputActionTypes.CheckBoxInput or InputActionTypes.SingleCheckBoxInput or InputActionTypes.Switch or InputActionTypes.Slider
            => ActionVariableTypes.Boolean,
        InputActionTypes.ColorInput or InputActionTypes.Color => ActionVariableTypes.Color,
        InputActionTypes.FileUploadInput or InputActionTypes.FileUpload => parameter.InputSettings is FileUploadInputSettings { AllowMultipleFiles: true }
            ? ActionVariableTypes.File
            : ActionVariableTypes.Attachment,
        _ when parameter.InputSettings is SourceBaseSettings { IsMultiSelect: true } => ActionVariableTypes.Strings,
        _ => ActionVariableTypes.String
    };
}

public class InputActionParameter
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string Class { get; set; }

    public string PlaceHolderDisplay { get; set; }

    public string LabelDisplay { get; set; }

    public bool IsRequired { get; set; }

    public bool IsRange { get; set; }

    public bool ReadOnly { get; set; }

    public SilverParameter PlaceHolder { get; set; }

    public SilverParameter Label { get; set; }

    public SilverParameter PredefinedValue { get; set; }

    public InputActionTypes InputType { get; set; }

    /// <summary>
    /// Its concrete type is checked by GetVariableType and GetVariableReferences; null or unmatched
    /// settings fall to their defaults.
    /// </summary>
    public IInputSettings InputSettings { get; set; }

    public object InputValue { get; set; }
}

public class InputNumericSettings : IInputSettings
{
    public bool UseDynamicMin { get; set; }

    public bool UseDynamicMax { get; set; }

    public SilverParameter Min { get; set; }

    public SilverParameter Max { get; set; }

    public string Format { get; set; }

    public bool ShowSpinner { get; set; }

    public int DecimalPlace { get; set; }

    public double IncrementNumber { get; set; }

    public bool IsCurrency { get; set; }
}

public class DateInputSettings : IInputSettings
{
    public bool UseDynamicMinimumDate { get; set; }

    public bool UseDynamicMaximumDate { get; set; }

    public SilverParameter Min { get; set; }

    public SilverParameter Max { get; set; }

    public bool AllowEdit { get; set; }

    public bool ShowWeekNumber { get; set; }
}

// Options of a drop-down, button group or list: fixed, from a lookup or from a variable.
public class SourceBaseSettings : IInputSettings
{
    public Dictionary<string, string> OptionsList { get; set; } = new();

    // Id of the variable that holds the options.
    public string TargetVariable { get; set; }

    public string DataTableIdColumn { get; set; }

    public string DataTableTextColumn { get; set; }

    public string LookupName { get; set; }

    public string SourceType { get; set; }

    public bool IsMultiSelect { get; set; }

    public bool EnableVirtualization { get; set; }

    public bool AllowFilering { get; set; }

    public bool AllowCustomValue { get; set; }

    public ActionVariableTypes? IncomingVariableType { get; set; }
}

public class FileUploadInputSettings : IInputSettings
{
    public string FileExtensions { get; set; }

    public int FileSize { get; set; }

    public bool AllowMultipleFiles { get; set; }
}

public class InputTextSettings : IInputSettings
{
    public string MaskedFormat { get; set; }

    public int MaxLength { get; set; }

    public List<string> RichtextEditorToolbar { get; set; } = new();

    public List<ExpressionValidation> ExpressionValidations { get; set; } = new();
}

public class ExpressionValidation
{
    public string Expression { get; set; }

    public string ErrorMessage { get; set; }
}
