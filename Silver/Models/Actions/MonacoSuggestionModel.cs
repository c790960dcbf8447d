namespace Silver.Models.Actions;

// A completion item for the action editor's Monaco code editor.
public class MonacoSuggestionModel
{
    public string Name { get; set; }

    // The Monaco completion kind, e.g. "monaco.languages.CompletionItemKind.Variable".
    public string Kind { get; set; }

    public string InsertText { get; set; }

    public string Documentation { get; set; }
}
