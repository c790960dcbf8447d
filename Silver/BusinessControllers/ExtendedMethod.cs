namespace Silver.BusinessControllers;

// A .NET method configured on a business controller.
public class ExtendedMethod
{
    public string Name { get; set; }

    // The type ("Namespace.Class, Assembly") and name of the public static method, which takes the SilverBusinessEntity.
    public string Type { get; set; }

    public string Method { get; set; }

    // The messages the method left for the user.
    public string AccumulatedUIMessage { get; set; }

    // Where to go after the method succeeded.
    public string SuccessUrl { get; set; }
}
