using System.Xml.Serialization;
using Silver.Configuration;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel.Lookup;

// The <LookUp> element of <LookUps> in the solution XML.
[XmlRoot("LookUp")]
public class LookUpEditModel : BaseEditModel
{
    private static readonly XmlSerializer serializer = new(typeof(LookUpEditModel));

    [XmlAttribute("name")]
    public string Name { get; set; }

    // Identifies the lookup in the designer for the session; given when the editor loads it.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public string Id { get; set; }

    // The base entity and columns the lookup reads.
    public LookUpDomainBase Base { get; set; }

    // A copy of the stored definition, with a new Id and no tracker.
    public LookUpEditModel Clone()
    {
        using var writer = new StringWriter();
        serializer.Serialize(writer, this);
        using var reader = new StringReader(writer.ToString());
        var copy = (LookUpEditModel)serializer.Deserialize(reader);
        copy.Id = Guid.NewGuid().ToString();
        return copy;
    }
}
