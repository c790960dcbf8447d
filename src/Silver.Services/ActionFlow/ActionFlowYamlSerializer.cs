/*
 * Converts between action flow YAML and the compact specification model, and produces a canonical
 * text form plus its SHA-256 digest. The serializer and deserializer are built once in the
 * constructor with camelCase member and enum names. The serializer also leaves out nulls, empty
 * collections and default values, so equal specifications yield identical text.
 * ComputeSemanticHash hashes whatever string it is given, so two specifications get the same hash
 * only when their canonical text matches byte for byte.
 */
namespace Silver.Services.ActionFlow;

using System.Security.Cryptography;
using System.Text;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

public sealed class ActionFlowYamlSerializer : IActionFlowYamlSerializer
{
    private const int MaximumYamlLength = 1_000_000;
    private readonly ISerializer serializer;
    private readonly IDeserializer deserializer;

    public ActionFlowYamlSerializer()
    {
        this.serializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .WithEnumNamingConvention(CamelCaseNamingConvention.Instance)
            .WithAttributeOverride<Silver.Models.Actions.Compact.ActionCompactParameterSpecification>(
                parameter => parameter.Value,
                new YamlDotNet.Serialization.YamlMemberAttribute
                {
                    DefaultValuesHandling = DefaultValuesHandling.OmitNull
                })
            .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull | DefaultValuesHandling.OmitEmptyCollections | DefaultValuesHandling.OmitDefaults)
            .WithMaximumRecursion(256) // a flow may nest 64 nodes deep, two levels each through branches
            .Build();

        this.deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .WithEnumNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
    }

    public Silver.Models.Actions.Compact.ActionCompactSpecification Deserialize(string yaml)
    {
        if (string.IsNullOrWhiteSpace(yaml))
        {
            throw new ActionFlowCompilationException("Action flow YAML is required.");
        }

        // Length counts UTF-16 chars and is checked before parsing, so oversized input never
        // reaches the parser.
        if (yaml.Length > MaximumYamlLength)
        {
            throw new ActionFlowCompilationException($"Action flow YAML exceeds the {MaximumYamlLength} character limit.");
        }

        try
        {
            return this.deserializer.Deserialize<Silver.Models.Actions.Compact.ActionCompactSpecification>(yaml)
                ?? throw new ActionFlowCompilationException("Action flow YAML deserialized to null.");
        }
        catch (ActionFlowCompilationException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new ActionFlowCompilationException("Action flow YAML could not be parsed.", exception);
        }
    }

    public string SerializeCanonical(Silver.Models.Actions.Compact.ActionCompactSpecification specification)
    {
        if (specification is null)
        {
            throw new ArgumentNullException(nameof(specification));
        }

        // Line endings become \n and trailing whitespace collapses to a single final newline, so
        // 'a: 1\r\n\r\n' becomes 'a: 1\n' on any platform, keeping the hash stable.
        var yaml = this.serializer.Serialize(specification).Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd();
        return yaml + "\n";
    }

    public string ComputeSemanticHash(string canonicalYaml)
    {
        if (canonicalYaml is null)
        {
            throw new ArgumentNullException(nameof(canonicalYaml));
        }

        var bytes = Encoding.UTF8.GetBytes(canonicalYaml);
        var hash = SHA256.HashData(bytes);
        // Yields 64 lowercase hex characters; an empty string is accepted and hashed like any
        // other.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
