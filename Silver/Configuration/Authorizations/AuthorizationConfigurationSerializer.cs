/*
 * Moves an authorization configuration between its object form and a solution's XML, encrypting
 * secrets on the way out and decrypting them on the way in. Both directions derive the key from
 * the solution id, so a configuration reads back only under the id it was written with. Only
 * client secrets, passwords, bearer tokens and API key values are transformed.
 */
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Silver.Models.Authorizations;
using Silver.Security;

namespace Silver.Configuration.Authorizations;

// Reads and writes the <Authorizations> child of a <Solution> element. Secrets are stored encrypted with the
// solution key, as the domain connection strings are.
public static class AuthorizationConfigurationSerializer
{
    const string ElementName = "Authorizations";
    static readonly XmlSerializer serializer = new(typeof(AuthorizationConfiguration));

    public static AuthorizationConfiguration Read(XmlNode solutionNode, string solutionId)
    {
        var element = solutionNode?.SelectSingleNode(ElementName);
        if (element == null)
        {
            // A solution without the element gives an empty configuration rather than null.
            return new AuthorizationConfiguration();
        }

        AuthorizationConfiguration configuration;
        using (var reader = new XmlNodeReader(element))
        {
            configuration = (AuthorizationConfiguration)serializer.Deserialize(reader);
        }

        var decryptor = new Decryptor(SecurityUtils.GenerateKey(solutionId, 1));
        Transform(configuration, decryptor.Decrypt);
        return configuration;
    }

    public static void Write(XmlElement solutionElement, AuthorizationConfiguration configuration, string solutionId)
    {
        // Every existing element is removed first, so a null configuration clears the
        // authorizations and a write never leaves duplicates.
        foreach (var existing in solutionElement.SelectNodes(ElementName).Cast<XmlNode>().ToList())
        {
            solutionElement.RemoveChild(existing);
        }

        if (configuration == null)
        {
            return;
        }

        // Because the JSON round-trip copy is what gets encrypted, the caller's object keeps its
        // plain secrets.
        var copy = JsonConvert.DeserializeObject<AuthorizationConfiguration>(JsonConvert.SerializeObject(configuration));
        var encryptor = new Encryptor(SecurityUtils.GenerateKey(solutionId, 1));
        Transform(copy, encryptor.Encrypt);

        var fragment = new XmlDocument();
        using (var writer = fragment.CreateNavigator().AppendChild())
        {
            serializer.Serialize(writer, copy, new XmlSerializerNamespaces([XmlQualifiedName.Empty]));
        }

        // The element is built in a separate document and must be imported before it can join the
        // solution's document.
        solutionElement.AppendChild(solutionElement.OwnerDocument.ImportNode(fragment.DocumentElement, true));
    }

    static void Transform(AuthorizationConfiguration configuration, Func<string, string> secret)
    {
        // Null and empty secrets pass through untouched, so they are never encrypted or decrypted.
        string Apply(string value) => string.IsNullOrEmpty(value) ? value : secret(value);

        foreach (var profile in configuration.Profiles)
        {
            if (profile.OAuth2 != null)
            {
                profile.OAuth2.ClientSecret = Apply(profile.OAuth2.ClientSecret);
            }

            if (profile.AppCredentials != null)
            {
                profile.AppCredentials.Password = Apply(profile.AppCredentials.Password);
                profile.AppCredentials.BearerToken = Apply(profile.AppCredentials.BearerToken);
                profile.AppCredentials.ApiKeyValue = Apply(profile.AppCredentials.ApiKeyValue);
            }
        }
    }
}
