using System.Xml;

namespace Silver.Configuration;

// A search of the reception's omnibox, from a Reception/OmniBox/Search node of the building file.
public class OmniBoxSearch
{
    public OmniBoxSearch(XmlNode searchNode)
    {
        Definition = searchNode;
    }

    public XmlNode Definition { get; }
}
