namespace Silver.Models.Template;

// The card templates of a solution (its Cards.json).
public class SilverCards
{
    public List<BeCard> BusinessEntityCards { get; set; } = new();
}
