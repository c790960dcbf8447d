namespace Silver.Models.Actions;

// An action that reports whether its run succeeded.
public interface IActionExecutionResult
{
    bool SuccessStatus { get; set; }

    string ErrorMessage { get; set; }
}
