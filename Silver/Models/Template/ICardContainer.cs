namespace Silver.Models.Template;

// A card control that holds other controls; AllowDrop and AllowPaste are designer state.
public interface ICardContainer : ICardControl
{
    List<ICardControl> Controls { get; set; }

    bool AllowDrop { get; set; }

    bool AllowPaste { get; set; }
}
