/*
 * Models one authorization profile read from XML attributes, with settings blocks of which each
 * profile Type uses only some. OAuth2 uses OAuth2. Basic, BearerToken and ApiKey use fields of
 * AppCredentials, and ApiKey also needs ApiKey for the key name.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Silver.Models.Authorizations;

public class AuthorizationProfile
{
    [XmlAttribute("id")]
    public string ProfileId { get; set; }

    [XmlAttribute("type")]
    public AuthorizationType Type { get; set; }

    [XmlAttribute("scope")]
    public AuthorizationScope Scope { get; set; }

    [XmlAttribute("provider")]
    public string Provider { get; set; }

    public OAuth2Settings OAuth2 { get; set; }

    public AuthorizationCredentials AppCredentials { get; set; }

    public ApiKeySettings ApiKey { get; set; }

    public AuthorizationTestSettings Test { get; set; }

    [XmlIgnore, JsonIgnore]
    public bool RequiresUserAuthorization => Type == AuthorizationType.OAuth2 && OAuth2?.GrantType == OAuth2GrantType.AuthorizationCode;
}

public class OAuth2Settings
{
    [XmlAttribute("grantType")]
    public OAuth2GrantType GrantType { get; set; }

    [XmlAttribute("clientId")]
    public string ClientId { get; set; }

    /// <summary>
    /// Validation does not require it when ClientAuthentication is None.
    /// </summary>
    [XmlAttribute("clientSecret")]
    public string ClientSecret { get; set; }

    [XmlAttribute("clientAuthentication")]
    public OAuth2ClientAuthentication ClientAuthentication { get; set; }

    // Space-separated, as sent in the scope parameter.
    [XmlAttribute("scopes")]
    public string Scopes { get; set; }

    [XmlAttribute("usePkce")]
    public bool UsePkce { get; set; }

    [XmlAttribute("authorizationEndpoint")]
    public string AuthorizationEndpoint { get; set; }

    [XmlAttribute("tokenEndpoint")]
    public string TokenEndpoint { get; set; }
}

public class AuthorizationCredentials
{
    [XmlAttribute("username")]
    public string Username { get; set; }

    [XmlAttribute("password")]
    public string Password { get; set; }

    [XmlAttribute("bearerToken")]
    public string BearerToken { get; set; }

    [XmlAttribute("apiKeyValue")]
    public string ApiKeyValue { get; set; }
}

public class ApiKeySettings
{
    [XmlAttribute("placement")]
    public ApiKeyPlacement Placement { get; set; }

    // The header or query parameter name.
    [XmlAttribute("key")]
    public string Key { get; set; }
}

public class AuthorizationTestSettings
{
    [XmlAttribute("endpoint")]
    public string Endpoint { get; set; }
}
