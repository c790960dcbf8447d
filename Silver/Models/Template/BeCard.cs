using Silver.Models.EditModel;

namespace Silver.Models.Template;

// A card template of a business entity, designed in the card editor and kept in the solution's JSON.
public class BeCard : BaseEditModel
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string BusinessEntity { get; set; }

    public string ControllerName { get; set; }

    public string HtmlContent { get; set; }

    public Guid ControlId { get; set; }
}
