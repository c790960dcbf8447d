using Silver.BusinessEntities;

namespace Silver.Services.Tests;

// The .NET code that the sample solution's Customer controller names as its extended method "Deactivate".
public static class SampleExtendedMethods
{
    public static string Deactivate(SilverBusinessEntity customer)
    {
        // An inactive customer is refused with its name in the message. Otherwise Active becomes
        // 0.
        if (Convert.ToInt32(customer.Data.Property("Active").Value) == 0)
        {
            throw new InvalidOperationException($"{customer.Data.Property("Name").Value} is not active.");
        }

        customer.Data.Property("Active").Value = 0;
        return $"{customer.Data.Property("Name").Value} is deactivated.";
    }
}
