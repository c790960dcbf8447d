using System.Xml.Serialization;

namespace Silver.Models.EditModel.Solution;

// The root of the application XML (the document that holds <Solutions>).
[XmlRoot("SilverApplication")]
public class SilverApplicationEditModel
{
}
