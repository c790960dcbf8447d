namespace Silver.Models.Authorizations;

public enum AuthorizationType
{
    None,
    OAuth2,
    Basic,
    BearerToken,
    ApiKey
}

// Application: one token set per solution and profile; User: one per signed-in user.
public enum AuthorizationScope
{
    Application,
    User
}

public enum OAuth2GrantType
{
    ClientCredentials,
    AuthorizationCode
}

// None: a public client, only client_id is posted.
public enum OAuth2ClientAuthentication
{
    BasicHeader,
    PostBody,
    None
}

public enum ApiKeyPlacement
{
    Header,
    Query
}
