namespace Silver.Models.ViewModels;

// The XML files of an application, as the partner API sends and receives them.
public class ApplicationXmlViewModel
{
    public List<ApplicationXmlFile> XmlFiles { get; set; } = new();
}
