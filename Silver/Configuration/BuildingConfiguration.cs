namespace Silver.Configuration;

// A solution's building: the reception (start pages, omnibox), the floors of the menu and the reports.
[System.Xml.Serialization.XmlRoot("Building")]
public class BuildingConfiguration
{
    public Reception Reception { get; set; } = new();

    public List<Floor> Floors { get; set; } = new();

    public ReportsConfiguration Reports { get; set; } = new();
}
