namespace Silver.BusinessControllers;

// The session of a logged-in partner.
public class SilverPartnerSession
{
    public Guid CurrentPartner { get; set; }
}
