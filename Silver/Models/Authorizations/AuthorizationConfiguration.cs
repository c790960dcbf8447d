using System.Xml.Serialization;

namespace Silver.Models.Authorizations;

// The <Authorizations> element of a <Solution> in the application XML.
[XmlRoot("Authorizations")]
public class AuthorizationConfiguration
{
    [XmlElement("Profile")]
    public List<AuthorizationProfile> Profiles { get; set; } = new();
}
