namespace Silver.BusinessEntities;

// The configuration of a silver business entity (its <SilverBusinessEntity> element).
public class SilverBusinessEntityConfiguration
{
    public string Name { get; set; }

    // Template of the text shown for an entity, e.g. "$$Name$$ ($$Code$$)".
    public string DisplayText { get; set; }
}
