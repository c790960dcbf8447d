/*
 * Maps a method to XML. Method holds its Parameters and a PreValidation, whose Validations each
 * carry their own Parameters. Every collection is written as repeated child elements.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Silver.Models.EditModel.BusinessEntity;

// A business entity method with its parameters and the validations checked before it runs.
public class Method
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    /// <summary>
    /// Created up front, so a new Method never has null Parameters or PreValidation.
    /// </summary>
    public Parameters Parameters { get; set; } = new();

    public PreValidation PreValidation { get; set; } = new();
}

public class Parameters
{
    /// <summary>
    /// Each Parameter is written directly inside the &lt;Parameters&gt; element, with no extra
    /// wrapper.
    /// </summary>
    [XmlElement("Parameter")]
    public ObservableCollection<Parameter> Parameter { get; set; } = new();
}

public class Parameter
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    [XmlAttribute("propertyName")]
    public string PropertyName { get; set; }

    [XmlAttribute("value")]
    public string Value { get; set; }
}

public class PreValidation
{
    [XmlAttribute("type")]
    public string Type { get; set; }

    public Validations Validations { get; set; } = new();
}

public class Validations
{
    [XmlElement("Validation")]
    public ObservableCollection<Validation> Validation { get; set; } = new();
}

public class Validation
{
    [XmlAttribute("name")]
    public string Name { get; set; }

    [XmlAttribute("buttonState")]
    public string ButtonState { get; set; }

    [XmlAttribute("errorMessage")]
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Unlike Method.Parameters, this starts null, so a validation has no parameter list until one
    /// is assigned.
    /// </summary>
    public Parameters Parameters { get; set; }
}
