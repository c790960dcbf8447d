namespace Silver.Models.ViewModels;

// An item of a drop-down list.
public class SilverComboBoxModel
{
    public SilverComboBoxModel()
    {
    }

    public SilverComboBoxModel(string text, string value)
    {
        Text = text;
        Value = value;
    }

    public string Text { get; set; }

    public object Value { get; set; }

    // Value as text.
    public string StringValue { get; set; }
}
