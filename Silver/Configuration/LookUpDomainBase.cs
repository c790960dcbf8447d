namespace Silver.Configuration;

// A lookup on a base entity: its key and display columns, or a display text computed from a "$$column$$" template.
public class LookUpDomainBase
{
    public string DataKeyColumnName { get; set; }

    public string DisplayDataColumnName { get; set; }

    public bool UseCalculatedDisplayData { get; set; }

    public string CalculatedDisplayData { get; set; }

    public string CalculatedDisplayDataHeader { get; set; }
}
