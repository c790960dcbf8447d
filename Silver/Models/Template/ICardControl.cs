namespace Silver.Models.Template;

// A control placed on a card in the card designer.
public interface ICardControl
{
    Guid ControlId { get; set; }
}
