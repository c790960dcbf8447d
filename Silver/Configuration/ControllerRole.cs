/*
 * Names the controller that serves as one role of a user controller.
 */
namespace Silver.Configuration;

public class ControllerRole
{
    public string ControllerName { get; set; }
}
