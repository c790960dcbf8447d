/*
 * Holds an XSLT parameter's name, qualified-name parts and required flag.
 */
namespace Silver.Services;

public sealed record XsltParameterDefinition(string Name, string LocalName, string NamespaceUri, bool Required);
