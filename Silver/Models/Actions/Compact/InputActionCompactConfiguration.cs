/*
 * Configuration of an input dialog node: title, label and message parameters, a list of fields,
 * and confirm and cancel labels with button styles. Each field has shared settings such as label,
 * placeholder, default value, required, range and read-only. It also has one optional settings
 * block for each field kind: numeric, date, source, file and text.
 */
namespace Silver.Models.Actions.Compact;

public class InputActionCompactConfiguration
{
    public ActionCompactParameterSpecification Title { get; set; }

    public ActionCompactParameterSpecification Label { get; set; }

    public ActionCompactParameterSpecification Message { get; set; }

    public string CssClass { get; set; }

    /// <summary>
    /// Fields are kept in list order.
    /// </summary>
    public List<InputFieldCompactSpecification> Fields { get; set; } = new();

    public string ConfirmLabel { get; set; }

    public ActionCompactButtonStyle ConfirmButton { get; set; }

    public string CancelLabel { get; set; }

    public ActionCompactButtonStyle CancelButton { get; set; }

    public bool CancelOnError { get; set; }
}

// One field; only the settings that match Type are read.
public class InputFieldCompactSpecification
{
    public string Name { get; set; }

    public ActionCompactInputType Type { get; set; }

    public ActionCompactParameterSpecification Label { get; set; }

    /// <summary>
    /// Each label and placeholder has a parameter for its content and a separate display string.
    /// </summary>
    public string LabelDisplay { get; set; }

    public ActionCompactParameterSpecification Placeholder { get; set; }

    public string PlaceholderDisplay { get; set; }

    public ActionCompactParameterSpecification Default { get; set; }

    public string CssClass { get; set; }

    public bool Required { get; set; }

    /// <summary>
    /// A plain flag; the bounds themselves sit in the numeric or date settings block.
    /// </summary>
    public bool Range { get; set; }

    public bool ReadOnly { get; set; }

    public NumericInputCompactSettings Numeric { get; set; }

    public DateInputCompactSettings Date { get; set; }

    public SourceInputCompactSettings Source { get; set; }

    public FileInputCompactSettings File { get; set; }

    public TextInputCompactSettings Text { get; set; }
}

public class NumericInputCompactSettings
{
    /// <summary>
    /// Each bound pairs a dynamic flag with a Minimum or Maximum parameter; the same pairs appear
    /// in the date settings.
    /// </summary>
    public bool DynamicMinimum { get; set; }

    public ActionCompactParameterSpecification Minimum { get; set; }

    public bool DynamicMaximum { get; set; }

    public ActionCompactParameterSpecification Maximum { get; set; }

    public string Format { get; set; }

    public bool ShowSpinner { get; set; }

    /// <summary>
    /// An int count of decimal places next to a double step, so a step such as 0.5 can be given.
    /// </summary>
    public int DecimalPlaces { get; set; }

    public double Increment { get; set; }

    public bool Currency { get; set; }
}

public class DateInputCompactSettings
{
    public bool DynamicMinimum { get; set; }

    public ActionCompactParameterSpecification Minimum { get; set; }

    public bool DynamicMaximum { get; set; }

    public ActionCompactParameterSpecification Maximum { get; set; }

    public bool AllowEdit { get; set; }

    public bool ShowWeekNumber { get; set; }
}

public class SourceInputCompactSettings
{
    public string SourceType { get; set; }

    // Null when the field has no fixed options.
    public SortedDictionary<string, string> Options { get; set; }

    public string Lookup { get; set; }

    public string DataTableIdColumn { get; set; }

    public string DataTableTextColumn { get; set; }

    public string TargetAlias { get; set; }

    /// <summary>
    /// Nullable, so it can stay unset.
    /// </summary>
    public ActionVariableTypes? IncomingType { get; set; }

    public bool MultiSelect { get; set; }

    public bool Virtualization { get; set; }

    public bool Filtering { get; set; }

    public bool CustomValue { get; set; }
}

public class FileInputCompactSettings
{
    public string Extensions { get; set; }

    /// <summary>
    /// An int with no unit stated in this class.
    /// </summary>
    public int Size { get; set; }

    public bool Multiple { get; set; }
}

public class TextInputCompactSettings
{
    public string Mask { get; set; }

    public int MaximumLength { get; set; }

    /// <summary>
    /// Toolbar and Validations are not initialized, so they are null on a new instance, unlike most
    /// lists in these configurations.
    /// </summary>
    public List<string> Toolbar { get; set; }

    public List<InputValidationCompactSpecification> Validations { get; set; }
}

public class InputValidationCompactSpecification
{
    /// <summary>
    /// Each validation pairs an expression string with the message text for it.
    /// </summary>
    public string Expression { get; set; }

    public string Message { get; set; }
}
