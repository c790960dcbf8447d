namespace Silver.BusinessControllers;

// What kind of user the session belongs to, from the ACCESSCONTROLLERTYPE credential (I, E, C).
public enum UserType
{
    AnonymousUser,
    InternalUser,
    ExternalUser,
    ClientUser,
    Internal = InternalUser
}
