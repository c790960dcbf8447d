namespace Silver.BusinessControllers;

// The application's cache of access-controller data, shared by every facade; filled by the user store.
public class AccessControllerCache
{
}
