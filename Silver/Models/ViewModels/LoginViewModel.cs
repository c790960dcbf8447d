namespace Silver.Models.ViewModels;

// What the login form sends.
public class LoginViewModel
{
    public string UserName { get; set; }

    public string Password { get; set; }

    // SecurityUtils.HashCode of Password, for services that check the hash (the Silver Market).
    public string HashedPassword { get; set; }
}
