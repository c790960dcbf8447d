/*
 * Holds each linked BusinessEntityList as a repeated child element, with no extra wrapper.
 */
using System.Xml.Serialization;

namespace Silver.Models.EditModel.SilverBusinessEntity;

public class LinkedLists
{
    [XmlElement("BusinessEntityList")]
    public List<BusinessEntityList> BusinessEntityList { get; set; } = new();
}
