/*
 * Maps an OleDB domain element: the source identifier and the table and column it reads.
 */
using System.Xml.Serialization;

namespace Silver.Models.EditModel;

public class OleDB
{
    [XmlAttribute("oleDBIdentifier")]
    public string OleDBIdentifier { get; set; }

    [XmlAttribute("dataTableName")]
    public string DataTableName { get; set; }

    [XmlAttribute("dataColumnName")]
    public string DataColumnName { get; set; }
}
