namespace Silver.Core;

public enum ErrorType
{
    Error,
    Warning,
    Critical
}

public class Error
{
    public Error()
    {
    }

    public Error(string message, string source = null)
    {
        Message = message;
        Source = source;
    }

    public string Message { get; set; }

    // What the error is about, e.g. the id of the action that failed validation.
    public string Source { get; set; }

    public ErrorType ErrorType { get; set; } = ErrorType.Error;
}

public class Errors : List<Error>
{
}
