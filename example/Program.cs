// The library's example: register the services as the app's host does, compile a small action flow, print its canonical YAML and hash.
using Microsoft.Extensions.DependencyInjection;
using Silver.Services;
using Silver.Services.ActionFlow;

ServiceCollection services = new();
services.UseEditorServices();
using ServiceProvider provider = services.BuildServiceProvider();

IActionFlowCompiler compiler = provider.GetRequiredService<IActionFlowCompiler>();
string yaml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "flow.yaml"));
ActionFlowCompilationResult result = compiler.Compile(yaml);

Console.WriteLine($"Compiled '{result.Action.Name}': valid = {result.IsValid}");
Console.Write(result.CanonicalYaml);
Console.WriteLine($"Semantic hash: {result.SemanticHash}");
