using Silver.Security.Interfaces;

namespace Silver.Security;

// The authorizer the OData client uses; set by the hosted ODataProfileAuthorizer while the host runs.
public static class ODataRequestAuthorization
{
    public static IODataRequestAuthorizer Current { get; set; }
}
