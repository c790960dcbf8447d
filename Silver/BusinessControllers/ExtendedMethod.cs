namespace Silver.BusinessControllers;

// A .NET method configured on a business controller.
public class ExtendedMethod
{
    public string Name { get; set; }

    // The messages the method left for the user.
    public string AccumulatedUIMessage { get; set; }

    // Where to go after the method succeeded.
    public string SuccessUrl { get; set; }
}
