namespace Silver.Configuration;

// The business-controller configurations of a solution, cached when the solution loads.
public class ControllerCache
{
}
