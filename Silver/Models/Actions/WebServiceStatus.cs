/*
 * Progress of a web service call, kept unserialized in WebServiceAction.Status.
 */
namespace Silver.Models.Actions;

public enum WebServiceStatus
{
    Processing,
    Retrying,
    Completed
}
