/*
 * Holds a process-wide, replaceable instance that carries the application's physical path.
 */
namespace Silver.Core;

public class GlobalConfiguration
{
    public static GlobalConfiguration Instance { get; set; } = new();

    public string PhysicalApplicationPath { get; set; }
}
