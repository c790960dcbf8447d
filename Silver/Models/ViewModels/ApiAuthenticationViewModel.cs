namespace Silver.Models.ViewModels;

// A remote Silver instance the project transport logs in to: its address, the login sent and the token received.
public class ApiAuthenticationViewModel
{
    public string Endpoint { get; set; }

    public LoginViewModel LoginViewModel { get; set; } = new();

    public string AccessToken { get; set; }

    // Null until a login was tried.
    public bool? IsValidEndpoint { get; set; }
}
