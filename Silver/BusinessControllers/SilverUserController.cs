/*
 * Reads and writes the USERS table of the central store, which is always reached through the
 * facade's application document. Creation first checks, without regard to case, that the user name
 * is free, then inserts the row unblocked; the short overload hashes the password and may then set
 * BLOCKED in a second statement. Every write reports success only when exactly one row changed,
 * and lookups return null when no row matches.
 */
using Silver.BusinessEntities;
using System.Xml;
using Silver.Core;
using Silver.Security;

namespace Silver.BusinessControllers;

// The users of the central store.
public class SilverUserController
{
    public SilverUserController(AccessControllerNewFacade accessControllerFacade)
    {
        AccessControllerFacade = accessControllerFacade;
    }

    public AccessControllerNewFacade AccessControllerFacade { get; }

    public Errors Errors { get; set; } = new();

    public bool CreateEntity(Guid userId, string solutionName, string userName, string hashedPassword, string email,
        Guid accessControllerID, string defaultLanguageCode, Guid? defaultUserTypeID, Guid? defaultUserGroupID,
        Guid? defaultUserLevelID, DateTime? expirationDate, string userControllerID)
    {
        Errors.Clear();
        // SearchByUsername compares UPPER on both sides, so "Ann" and "ANN" count as the same
        // name.
        if (SearchByUsername(userName) != null)
        {
            Errors.Add(new Error($"The user name {userName} is taken."));
            return false;
        }

        // The row always starts with BLOCKED = 0, and true means the insert changed exactly one
        // row.
        return CentralStore.Execute(Document,
            "INSERT INTO USERS (USERID, SOLUTIONNAME, USERNAME, PASSWORD, EMAIL, ACCESSCONTROLLERID, LANGUAGECODE, USERTYPEID, " +
            "USERGROUPID, USERLEVELID, EXPIRATIONDATE, USERCONTROLLERID, BLOCKED) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, 0)",
            userId, solutionName, userName, hashedPassword, email, accessControllerID, defaultLanguageCode, defaultUserTypeID,
            defaultUserGroupID, defaultUserLevelID, expirationDate, userControllerID) == 1;
    }

    public bool CreateEntity(Guid userId, string solutionName, string userName, string password, string email,
        Guid accessControllerID, bool blocked)
    {
        // Passes an empty language code and user controller id, and no user type, group, level or
        // expiry.
        bool created = CreateEntity(userId, solutionName, userName, SecurityUtils.HashPassword(password), email,
            accessControllerID, "", null, null, null, null, "");
        // The && stops the BLOCKED update from running after a failed create; an unblocked user
        // returns the result of the insert alone.
        return created && (!blocked || CentralStore.Execute(Document, "UPDATE USERS SET BLOCKED = 1 WHERE USERID = ?", userId) == 1);
    }

    public bool LinkUserControllerID(Guid userId, string userControllerID) =>
        CentralStore.Execute(Document, "UPDATE USERS SET USERCONTROLLERID = ? WHERE USERID = ?", userControllerID, userId) == 1;

    // Null when no user has this id.
    public SilverBusinessEntity RetrieveEntity(Guid userId)
    {
        Errors.Clear();
        SilverBusinessEntity user = CentralStore.QueryOne(Document, "SilverUser", AccessControllerFacadeConstants.COLUMNNAME_USERS_USERID,
            "SELECT * FROM USERS WHERE USERID = ?", userId);
        if (user == null)
        {
            // Callers get both null and this error.
            Errors.Add(new Error("User not found!"));
        }

        return user;
    }

    // Null when no user has this name.
    public SilverBusinessEntity SearchByUsername(string userName) =>
        CentralStore.QueryOne(Document, "SilverUser", AccessControllerFacadeConstants.COLUMNNAME_USERS_USERID,
            "SELECT * FROM USERS WHERE UPPER(USERNAME) = UPPER(?)", userName);

    // Writes every column of the user's row (as RetrieveEntity read it).
    public bool UpdateEntity(IBusinessEntity user)
    {
        Errors.Clear();
        List<BusinessEntityProperty> columns = user.Properties.Where(p => !p.PrimaryKey).ToList();
        // Property names are used directly as column names. For example, USERID (key), USERNAME
        // and EMAIL give "UPDATE USERS SET USERNAME = ?, EMAIL = ? WHERE USERID = ?".
        string sql = "UPDATE USERS SET " + string.Join(", ", columns.Select(p => p.Name + " = ?")) + " WHERE USERID = ?";
        // The key value is added last so that it fills the final "?" of the WHERE clause.
        if (CentralStore.Execute(Document, sql, columns.Select(p => p.Value).Append(user.KeyProperty.Value).ToArray()) != 1)
        {
            Errors.Add(new Error("User not found!"));
        }

        return Errors.Count == 0;
    }

    private XmlDocument Document => AccessControllerFacade.ApplicationDocument;
}
