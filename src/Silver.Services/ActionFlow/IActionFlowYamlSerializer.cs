/*
 * Parses yaml into specifications, serializes them canonically, and hashes canonical yaml text.
 */
using Silver.Models.Actions.Compact;

namespace Silver.Services.ActionFlow;

public interface IActionFlowYamlSerializer
{
    ActionCompactSpecification Deserialize(string yaml);

    string SerializeCanonical(ActionCompactSpecification specification);

    string ComputeSemanticHash(string canonicalYaml);
}
