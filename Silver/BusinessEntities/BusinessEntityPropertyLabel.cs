/*
 * A property's label: label and header text, icon, link, and whether the header always shows, set
 * directly or by method.
 */
using Silver.Models.Actions;

namespace Silver.BusinessEntities;

public class BusinessEntityPropertyLabel
{
    public string LabelText { get; set; }

    public string HeaderText { get; set; }

    public string Icon { get; set; }

    public string NavigationUrl { get; set; }

    public bool AlwaysShowHeader { get; set; }

    public MethodCallerAction AlwaysShowHeaderMethod { get; set; }
}
