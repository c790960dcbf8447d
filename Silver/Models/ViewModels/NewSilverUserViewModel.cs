/*
 * Carries a new user's id, name, password hash and e-mail, with the solution, access controller
 * and language the user joins under, plus optional default type, group and level.
 */
namespace Silver.Models.ViewModels;

// What the registration of a central user needs.
public class NewSilverUserViewModel
{
    public Guid UserId { get; set; }

    public string SolutionName { get; set; }

    public string UserName { get; set; }

    public string HashedPassword { get; set; }

    public string Email { get; set; }

    public Guid AccessControllerID { get; set; }

    public string DefaultLanguageCode { get; set; }

    public Guid? DefaultUserTypeID { get; set; }

    public Guid? DefaultUserGroupID { get; set; }

    public Guid? DefaultUserLevelID { get; set; }

    public string UserControllerID { get; set; }
}
