/*
 * Carries an action's outcome, its errors, a main message and an optional result object.
 */
namespace Silver.Core;

public class SilverActionResult
{
    public enum SilverActionsResults
    {
        Success,
        Failed,
        Error,
        InternalError,
        /// <summary>
        /// These aliases share their values with Success or Failed, so they compare equal to them.
        /// </summary>
        Sucess = Success,
        Succeeded = Success,
        OK = Success,
        Failure = Failed
    }

    public SilverActionResult()
    {
    }

    // successMessage: the message of a success, kept as MainMessage when no mainMessage is given.
    public SilverActionResult(SilverActionsResults result, Errors errors = null, string mainMessage = null, object data = null,
        string successMessage = null)
    {
        Result = result;
        Errors = errors ?? new Errors();
        // mainMessage wins over successMessage when both are given.
        MainMessage = mainMessage ?? successMessage;
        ResultObject = data;
    }

    public SilverActionsResults Result { get; set; }

    public Errors Errors { get; set; } = new();

    public string MainMessage { get; set; }

    public object ResultObject { get; set; }

    public void SetError(Error error)
    {
        // Recreates the list if Errors was set to null before the error is added.
        Errors ??= new Errors();
        Errors.Add(error);
    }
}
