/*
 * Strips training data of names, text and values while keeping the shape of an action flow.
 * Sanitize walks the compact specification tree once from its root, depth first with Next before
 * Branches, and mutates nodes in place. Each node is renamed by its type and a per-type counter,
 * and the counters and an old-to-new name map are shared across the whole walk. Helpers differ in
 * strength: UI text keeps only $$…$$ references, value parameters keep a reference-bearing value
 * or become <value>, expressions only lose sensitive content, and identifiers become fixed
 * placeholders.
 */
namespace Silver.Services.ActionFlow;

using System.Text;
using System.Text.RegularExpressions;
using Silver.Models.Actions.Compact;

public sealed class DefaultActionFlowTrainingSanitizer : IActionFlowTrainingSanitizer
{
    /// <summary>
    /// Captures the reference kind in group 1 so redaction can keep it; matching ignores letter
    /// case.
    /// </summary>
    private static readonly Regex SensitiveReference = new(@"\$\$(Secret|Env|AppEnv):.*?\$\$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches any $$…$$ reference lazily, so '$$A$$ x $$B$$' gives two matches rather than one.
    /// </summary>
    private static readonly Regex VariableReference = new(@"\$\$.*?\$\$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public void Sanitize(ActionCompactSpecification specification)
    {
        // A null specification or root leaves nothing to do and raises no error.
        if (specification?.Root is null)
        {
            return;
        }

        var counters = new Dictionary<ActionCompactNodeType, int>();
        SanitizeNode(specification.Root, counters, new Dictionary<string, string>(StringComparer.Ordinal));
    }

    private static void SanitizeNode(ActionCompactNodeSpecification node, IDictionary<ActionCompactNodeType, int> counters, IDictionary<string, string> renamed)
    {
        // Counts are per node type and global across the tree, so the third node of a type,
        // wherever it sits, gets that type's name followed by 3.
        counters.TryGetValue(node.Type, out int count);
        count++;
        counters[node.Type] = count;
        // The old name is mapped before renaming so later break and continue references can follow
        // it; unnamed nodes share the empty key, and a repeated name keeps only its latest
        // mapping.
        renamed[node.Name ?? string.Empty] = $"{node.Type}{count}";
        node.Name = $"{node.Type}{count}";
        foreach (var loopControl in new[] { node.BreakLoop, node.ContinueLoop })
        {
            // Only a loop name already in the map is rewritten, meaning one whose node was visited
            // earlier in this walk; any other loop name stays unchanged.
            if (loopControl?.LoopName is not null && renamed.TryGetValue(loopControl.LoopName, out var loopName)) loopControl.LoopName = loopName;
        }
        node.Description = null;

        if (node.User is not null)
        {
            node.User.AiSummary = RedactSensitiveReferences(node.User.AiSummary);
            // Targets are replaced outright, as are those of update-entity and create-form nodes
            // below.
            node.User.Target = "<controller>";
            SanitizeUiParameter(node.User.DisplayLabel);
            SanitizeButton(node.User.Button);
            SanitizeConditions(node.User.VisibleWhen);
            SanitizeConditions(node.User.EnabledWhen);
            SanitizeMethodCaller(node.User.VisibilityMethod);
            SanitizeMethodCaller(node.User.EnableMethod);
        }

        if (node.Event is not null) node.Event.AiSummary = RedactSensitiveReferences(node.Event.AiSummary);
        if (node.Method is not null) node.Method.AiSummary = RedactSensitiveReferences(node.Method.AiSummary);
        if (node.Background is not null) node.Background.AiSummary = RedactSensitiveReferences(node.Background.AiSummary);

        if (node.Input is not null)
        {
            SanitizeUiParameter(node.Input.Label);
            SanitizeUiParameter(node.Input.Title);
            SanitizeUiParameter(node.Input.Message);
            SanitizeButton(node.Input.ConfirmButton);
            SanitizeButton(node.Input.CancelButton);
            node.Input.ConfirmLabel = SanitizeUiText(node.Input.ConfirmLabel);
            node.Input.CancelLabel = SanitizeUiText(node.Input.CancelLabel);

            foreach (var field in node.Input.Fields)
            {
                SanitizeUiParameter(field.Placeholder);
                SanitizeUiParameter(field.Label);
                SanitizeValueParameter(field.Default);
                field.PlaceholderDisplay = SanitizeUiText(field.PlaceholderDisplay);
                field.LabelDisplay = SanitizeUiText(field.LabelDisplay);
                if (field.Source is not null)
                {
                    // Any non-blank lookup becomes <lookup>, and a blank one becomes null.
                    field.Source.Lookup = string.IsNullOrWhiteSpace(field.Source.Lookup) ? null : "<lookup>";
                    field.Source.DataTableIdColumn = SanitizeIdentifier(field.Source.DataTableIdColumn, "<column>");
                    field.Source.DataTableTextColumn = SanitizeIdentifier(field.Source.DataTableTextColumn, "<column>");

                    if (field.Source.Options?.Count > 0)
                    {
                        // Options are replaced by option1…optionN, all mapped to <text>; ordinal
                        // sorting puts option10 before option2 once there are ten or more.
                        var options = new SortedDictionary<string, string>(StringComparer.Ordinal);
                        var optionIndex = 0;
                        foreach (var option in field.Source.Options)
                        {
                            optionIndex++;
                            options.Add($"option{optionIndex}", "<text>");
                        }

                        field.Source.Options = options;
                    }
                }
            }
        }

        if (node.SetVariable is not null)
        {
            // Set-variable inputs and operation arguments are expressions, so only sensitive
            // references are redacted and the rest of their text stays.
            foreach (var item in node.SetVariable.Items)
            {
                SanitizeExpressionParameter(item.Input);
                foreach (var operation in item.Operations)
                {
                    foreach (var argument in operation.Arguments)
                    {
                        SanitizeExpressionParameter(argument);
                    }
                }
            }
        }

        if (node.If is not null)
        {
            node.If.TrueLabel = SanitizeUiText(node.If.TrueLabel);
            node.If.FalseLabel = SanitizeUiText(node.If.FalseLabel);
            // Applies the same per-condition steps as SanitizeConditions to every group of the If
            // node.
            foreach (var group in node.If.Any)
            {
                foreach (var condition in group.All)
                {
                    condition.Name = string.IsNullOrWhiteSpace(condition.Name) ? null : "<condition>";
                    SanitizeExpressionParameter(condition.Left);
                    SanitizeExpressionParameter(condition.Right);
                    condition.BasementDomain = SanitizeIdentifier(condition.BasementDomain, "<domain>");
                    condition.BasementDomainIdentifier = SanitizeIdentifier(condition.BasementDomainIdentifier, "<identifier>");
                }
            }
        }

        if (node.Alert is not null)
        {
            SanitizeUiParameter(node.Alert.Title);
            SanitizeUiParameter(node.Alert.Message);
            SanitizeButton(node.Alert.ConfirmButton);
        }

        if (node.MethodCaller is not null)
        {
            SanitizeMethodCaller(node.MethodCaller);
        }

        if (node.UpdateEntity is not null)
        {
            node.UpdateEntity.Target = "<controller>";
            SanitizeExpressionParameter(node.UpdateEntity.Identifier);
            SanitizeNamedParameters(node.UpdateEntity.Parameters);
        }

        if (node.CreateEntityForm is not null)
        {
            node.CreateEntityForm.Target = "<controller>";
            node.CreateEntityForm.SubmitLabel = SanitizeUiText(node.CreateEntityForm.SubmitLabel);
            node.CreateEntityForm.CancelLabel = SanitizeUiText(node.CreateEntityForm.CancelLabel);
            SanitizeNamedParameters(node.CreateEntityForm.Parameters);
        }

        // Next is visited before the branches, so the whole Next subtree is numbered ahead of any
        // branch subtree.
        if (node.Next is not null)
        {
            SanitizeNode(node.Next, counters, renamed);
        }

        foreach (var branch in node.Branches.Values)
        {
            SanitizeNode(branch, counters, renamed);
        }
    }

    private static void SanitizeButton(ActionCompactButtonStyle button)
    {
        if (button is null)
        {
            return;
        }

        button.Text = SanitizeUiText(button.Text);
    }

    /// <summary>
    /// Method ids and names become &lt;method&gt; and entity names become &lt;controller&gt;;
    /// return parameters keep only that entity placeholder.
    /// </summary>
    private static void SanitizeMethodCaller(MethodCallerActionCompactConfiguration methodCaller)
    {
        if (methodCaller is null)
        {
            return;
        }

        methodCaller.MethodId = SanitizeIdentifier(methodCaller.MethodId, "<method>");
        methodCaller.MethodName = SanitizeIdentifier(methodCaller.MethodName, "<method>");
        foreach (var parameter in methodCaller.RequiredParameters)
        {
            parameter.BusinessEntityName = SanitizeIdentifier(parameter.BusinessEntityName, "<controller>");
            SanitizeValueParameter(parameter.Parameter);
        }

        foreach (var returnParameter in methodCaller.ReturnParameters)
        {
            returnParameter.BusinessEntityName = SanitizeIdentifier(returnParameter.BusinessEntityName, "<controller>");
        }
    }

    private static void SanitizeConditions(ActionCompactConditionGroupSpecification group)
    {
        if (group?.All is null)
        {
            return;
        }

        foreach (var condition in group.All)
        {
            condition.Name = string.IsNullOrWhiteSpace(condition.Name) ? null : "<condition>";
            SanitizeExpressionParameter(condition.Left);
            SanitizeExpressionParameter(condition.Right);
            condition.BasementDomain = SanitizeIdentifier(condition.BasementDomain, "<domain>");
            condition.BasementDomainIdentifier = SanitizeIdentifier(condition.BasementDomainIdentifier, "<identifier>");
        }
    }

    /// <summary>
    /// Named parameters lose their property name to &lt;property&gt;, and their value is handled as
    /// in SanitizeValueParameter.
    /// </summary>
    private static void SanitizeNamedParameters(IEnumerable<ActionCompactParameterSpecification> parameters)
    {
        foreach (var parameter in parameters)
        {
            parameter.Name = SanitizeIdentifier(parameter.Name, "<property>");
            SanitizeValueParameter(parameter);
        }
    }

    /// <summary>
    /// UI parameters lose their name and their numeric and date values entirely; only the text
    /// survives, filtered by SanitizeUiText.
    /// </summary>
    private static void SanitizeUiParameter(ActionCompactParameterSpecification parameter)
    {
        if (parameter is null)
        {
            return;
        }

        parameter.Name = null;
        parameter.Value = SanitizeUiText(parameter.Value);
        parameter.IntValue = null;
        parameter.DoubleValue = null;
        parameter.DateTimeValue = null;
    }

    /// <summary>
    /// Sensitive references are redacted first, then a non-blank value without any $$…$$ reference
    /// becomes &lt;value&gt;, while a value holding a reference is kept whole. Numbers and dates
    /// keep whether they were set but not what they were: 0, 0 or the Unix epoch.
    /// </summary>
    private static void SanitizeValueParameter(ActionCompactParameterSpecification parameter)
    {
        if (parameter is null)
        {
            return;
        }

        parameter.Value = string.IsNullOrWhiteSpace(parameter.Value)
            ? parameter.Value
            : RedactSensitiveReferences(parameter.Value);
        if (!string.IsNullOrWhiteSpace(parameter.Value) && !VariableReference.IsMatch(parameter.Value))
        {
            parameter.Value = "<value>";
        }

        parameter.IntValue = parameter.IntValue is not null ? 0 : null;
        parameter.DoubleValue = parameter.DoubleValue is not null ? 0 : null;
        parameter.DateTimeValue = parameter.DateTimeValue is not null ? DateTime.UnixEpoch : null;
    }

    /// <summary>
    /// Blank values are left alone; otherwise only secret and environment references are redacted.
    /// </summary>
    private static void SanitizeExpressionParameter(ActionCompactParameterSpecification parameter)
    {
        if (string.IsNullOrWhiteSpace(parameter?.Value))
        {
            return;
        }

        parameter.Value = RedactSensitiveReferences(parameter.Value)!;
    }

    /// <summary>
    /// Literal runs between references collapse to one &lt;text&gt; each, and whitespace-only runs
    /// vanish. Example: 'Hi $$User$$, bye' becomes '&lt;text&gt;$$User$$&lt;text&gt;', and text
    /// with no reference becomes just &lt;text&gt;.
    /// </summary>
    private static string? SanitizeUiText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        value = RedactSensitiveReferences(value)!;
        var matches = VariableReference.Matches(value);
        if (matches.Count == 0)
        {
            return "<text>";
        }

        var sanitized = new StringBuilder();
        var cursor = 0;
        foreach (Match match in matches)
        {
            if (match.Index > cursor && !string.IsNullOrWhiteSpace(value[cursor..match.Index]))
            {
                sanitized.Append("<text>");
            }

            sanitized.Append(match.Value);
            cursor = match.Index + match.Length;
        }

        if (cursor < value.Length && !string.IsNullOrWhiteSpace(value[cursor..]))
        {
            sanitized.Append("<text>");
        }

        return sanitized.ToString();
    }

    /// <summary>
    /// Blank becomes null and anything else becomes the given placeholder, so only whether a value
    /// was present is kept.
    /// </summary>
    private static string? SanitizeIdentifier(string? value, string replacement)
    {
        return string.IsNullOrWhiteSpace(value) ? null : replacement;
    }

    /// <summary>
    /// Keeps the kind in its original letter case: '$$secret:abc$$' becomes
    /// '$$secret:&lt;redacted&gt;$$', which still matches VariableReference and so survives
    /// SanitizeUiText.
    /// </summary>
    private static string? RedactSensitiveReferences(string? value)
    {
        return string.IsNullOrEmpty(value)
            ? value
            : SensitiveReference.Replace(value, match => $"$${match.Groups[1].Value}:<redacted>$$");
    }
}
