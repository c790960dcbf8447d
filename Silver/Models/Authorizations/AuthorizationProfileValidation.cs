/*
 * Checks authorization profiles and returns readable error messages instead of throwing. The
 * configuration overload reports duplicate ids, then checks each profile with missing secrets
 * allowed. The profile overload checks the id and the fields required by the profile's Type.
 */
namespace Silver.Models.Authorizations;

// The runtime (OutgoingAuthorizationService) needs complete profiles; the editor may save a profile whose
// secrets are still to be entered, so it validates with allowMissingSecrets.
public static class AuthorizationProfileValidation
{
    public static List<string> Validate(AuthorizationConfiguration configuration)
    {
        var errors = new List<string>();
        if (configuration == null)
        {
            // A missing configuration yields no errors.
            return errors;
        }

        // Blank ids and null profiles are left out. Ids compare case-sensitively, so "a", "a", "A"
        // give one error, for "a".
        foreach (var group in configuration.Profiles.Where(profile => !string.IsNullOrWhiteSpace(profile?.ProfileId))
                     .GroupBy(profile => profile.ProfileId, StringComparer.Ordinal).Where(group => group.Count() > 1))
        {
            errors.Add($"Authorization profile id {group.Key} is used more than once.");
        }

        foreach (var profile in configuration.Profiles)
        {
            errors.AddRange(Validate(profile, true));
        }

        return errors;
    }

    public static List<string> Validate(AuthorizationProfile profile, bool allowMissingSecrets)
    {
        var errors = new List<string>();
        if (profile == null)
        {
            // Returns at once, since every other check reads the profile.
            errors.Add("The authorization profile is missing.");
            return errors;
        }

        // Messages use "(no id)" when the id is blank, and checking continues.
        var name = string.IsNullOrWhiteSpace(profile.ProfileId) ? "(no id)" : profile.ProfileId;
        if (string.IsNullOrWhiteSpace(profile.ProfileId))
        {
            errors.Add("An authorization profile needs an id.");
        }

        void Require(bool present, string what)
        {
            if (!present)
            {
                errors.Add($"Authorization profile {name}: {what} is required.");
            }
        }

        // With allowMissingSecrets every secret passes. Otherwise only a null or empty value
        // fails, so whitespace counts as present.
        bool Secret(string value) => allowMissingSecrets || !string.IsNullOrEmpty(value);

        // A type without a case, such as None, adds no errors here.
        switch (profile.Type)
        {
            case AuthorizationType.OAuth2:
                var settings = profile.OAuth2;
                Require(settings != null, "the OAuth2 configuration");
                // Without an OAuth2 block only that one error is added, and the client checks are
                // skipped.
                if (settings == null)
                {
                    break;
                }

                Require(!string.IsNullOrWhiteSpace(settings.ClientId), "the client id");
                Require(IsEndpoint(settings.TokenEndpoint), "an absolute token endpoint URL");
                if (settings.GrantType == OAuth2GrantType.AuthorizationCode)
                {
                    Require(IsEndpoint(settings.AuthorizationEndpoint), "an absolute authorization endpoint URL");
                }

                // A public client posts only its client id, so no secret is required.
                if (settings.ClientAuthentication != OAuth2ClientAuthentication.None)
                {
                    Require(Secret(settings.ClientSecret), "the client secret");
                }

                break;
            case AuthorizationType.Basic:
                Require(!string.IsNullOrWhiteSpace(profile.AppCredentials?.Username), "the user name");
                Require(Secret(profile.AppCredentials?.Password), "the password");
                break;
            case AuthorizationType.BearerToken:
                Require(Secret(profile.AppCredentials?.BearerToken), "the bearer token");
                break;
            case AuthorizationType.ApiKey:
                Require(!string.IsNullOrWhiteSpace(profile.ApiKey?.Key), "the API key name");
                Require(Secret(profile.AppCredentials?.ApiKeyValue), "the API key value");
                break;
        }

        return errors;
    }

    /// <summary>
    /// Accepts only absolute http or https URLs. A relative path, null or an ftp URL fails.
    /// </summary>
    static bool IsEndpoint(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
}
