namespace Silver.Models.ViewModels;

// One XML file of an application: its name inside the xml folder and its text.
public class ApplicationXmlFile
{
    public string FileName { get; set; }

    public string Xml { get; set; }
}
