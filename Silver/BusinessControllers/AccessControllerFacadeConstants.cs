/*
 * Shared string constants: column names that callers look up in central-store rows, and role type
 * ids.
 */
namespace Silver.BusinessControllers;

// Column names of the central user store and the role types the services check.
public static class AccessControllerFacadeConstants
{
    /// <summary>
    /// These must match the property names of credential rows exactly, because CentralStore.Query
    /// names each property after its returned column and SilverUserSession compares names with ==.
    /// </summary>
    public const string COLUMNNAME_USERS_USERID = "USERID";
    public const string COLUMNNAME_USERS_USERCONTROLLERID = "USERCONTROLLERID";
    public const string COLUMNNAME_USERS_USERTYPEID = "USERTYPEID";
    public const string COLUMNNAME_USERS_EMAIL = "EMAIL";
    public const string COLUMNNAME_USERS_ACCESSCONTROLLERTYPE = "ACCESSCONTROLLERTYPE";
    public const string COLUMNNAME_USERS_SOLUTIONNAME = "SOLUTIONNAME";
    public const string COLUMNNAME_USERS_EXPIRATIONDATE = "EXPIRATIONDATE";
    public const string COLUMNNAME_BASICUSER_BLOCKED = "BLOCKED";
    public const string COLUMNNAME_SOLUTIONS_TEMPLATEID = "TEMPLATEID";
    public const string SILVERROLETYPEID_IMPERSONATE = "IMPERSONATE";
    public const string SILVERROLETYPEID_USERMANAGER = "USERMANAGER";
}
