namespace Silver.Models.EditModel;

// An OData domain; the editor only tests whether one is set.
public class OData
{
}
