using System.Collections.ObjectModel;
using System.Xml.Serialization;
using StjJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Silver.Models.EditModel.BusinessEntity;

// The <BusinessEntity> element of <BusinessEntities> in the solution XML.
[XmlRoot("BusinessEntity")]
public class BusinessEntityEditModel : BaseEditModel
{
    [XmlAttribute("id")]
    public string Id { get; set; }

    [XmlAttribute("name")]
    public string Name { get; set; }

    [XmlAttribute("uiName")]
    public string UiName { get; set; }

    [XmlAttribute("domain")]
    public string Domain { get; set; }

    [XmlAttribute("version")]
    public string Version { get; set; }

    [XmlAttribute("composition")]
    public string Composition { get; set; }

    [XmlAttribute("cardTemplate")]
    public string CardTemplate { get; set; }

    [XmlElement("BaseEntity")]
    public ObservableCollection<BaseEntity> BaseEntity { get; set; } = new();

    public BusinessEntitySecurity Security { get; set; } = new();

    // The base entities named in BaseEntity, linked when the editor loads the business entities.
    [XmlIgnore, StjJsonIgnore, Newtonsoft.Json.JsonIgnore]
    public List<BaseEntityEditModel> BaseEntities { get; set; }

    // The base entity property a property of this business entity is built on, from the linked base entities.
    public Silver.Models.EditModel.Property GetBaseProperty(string baseEntityPropertyName)
    {
        if (BaseEntities == null)
        {
            return null;
        }

        foreach (BaseEntity baseEntity in BaseEntity)
        {
            Silver.Models.EditModel.Property property = BaseEntities
                .Where(x => x.Name == baseEntity.Name)
                .SelectMany(x => x.Properties.Property)
                .FirstOrDefault(x => x.BaseEntityPropertyName == baseEntityPropertyName);
            if (property != null)
            {
                return property;
            }
        }

        return null;
    }
}
