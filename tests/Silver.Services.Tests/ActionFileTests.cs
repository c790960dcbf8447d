/*
 * Compiles YAML flows from the output folder's Data/flows, fills in the parameters that must hold
 * a variable's generated ID, and runs each flow as a method on a fresh action handler of a
 * logged-in scope. After the run, each test reads the returned values and also the local variables
 * that named actions left on the same flow object. The helpers work in a fixed order: Compile
 * gives the graph, Action and Id patch it, Run executes it, and Local inspects it afterwards. Id
 * and Local both depend on action names and aliases being unique within a flow.
 */
using System.Data;
using Microsoft.Extensions.DependencyInjection;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Services.ActionFlow;
using SkiaSharp;
using Xunit;

namespace Silver.Services.Tests;

// Job D, the file actions: load and save files, download, data parsers, converters and exports, each in a flow run
// through the registered action service.
[Collection(nameof(GlobalConfiguration))]
public class ActionFileTests
{
    /// <summary>
    /// Builds a solid teal PNG at full quality. In the convert test, a 60×40 image becomes the
    /// "photo" input, and a resized 20×10 JPEG is expected back from it.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        using SKBitmap bitmap = new(width, height);
        bitmap.Erase(SKColors.Teal);
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>
    /// Copies the whole entry into memory. That lets JPEG entries be compared as base64 and text
    /// entries as UTF-8.
    /// </summary>
    private static byte[] Read(System.IO.Compression.ZipArchiveEntry entry)
    {
        using MemoryStream data = new();
        entry.Open().CopyTo(data);
        return data.ToArray();
    }

    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Resolves the file against AppContext.BaseDirectory, so the flows must be copied to the build
    /// output. Only the compiled Action is returned, and IsValid is not checked here.
    /// </summary>
    private static IAction Compile(IServiceScope scope, string flow) =>
        Get<IActionFlowCompiler>(scope).Compile(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "flows", flow))).Action;

    /// <summary>
    /// Single throws on zero matches or on more than one, so every name looked up must belong to
    /// exactly one child of type T.
    /// </summary>
    private static T Action<T>(IAction flow, string name) where T : IAction => flow.GetChildrenOfType<T>().Single(a => a.Name == name);

    // A parameter that names a variable by id (incomingVariables, idReference) is written in a flow with its alias.
    private static string Id(IAction flow, string alias) => flow.GetAllChildActions()
        .SelectMany(a => a.OutgoingVariablesMeta.Concat(a.OutgoingCascadedVariablesMeta)).Single(v => v.Name == alias).ID;

    /// <summary>
    /// Last picks the most recent local variable with that name. If an action recorded the same
    /// name more than once, its final value is the one compared.
    /// </summary>
    private static object Local(IAction flow, string action, string name) =>
        flow.GetAllChildActions().Single(a => a.Name == action).LocalVariables.Last(v => v.LocalName == name).Variable;

    // Runs a method flow as ActionService runs it, on a handler of the service; the flow keeps its variables.
    private static async Task<ReturnAction> Run(IServiceScope scope, IAction flow, params ActionVariable[] inputs) =>
        await Get<IActionService>(scope).GetNewActionHandler(Guid.NewGuid())
            .RunMethodAction(Get<ISolutionService>(scope).GetCurrentSolution(), (MethodAction)flow, inputs.ToList());

    /// <summary>
    /// Patches three by-ID parameters, passes a DataTable as the "table" input, then checks the
    /// text result, the lists that the Json, Xml and Regex actions left, and the row returned as
    /// "last".
    /// </summary>
    [Fact]
    public async Task AFileIsLoadedCastAndParsedAsJsonXmlRegexAndDataTable()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IAction flow = Compile(scope, "files-parse.yaml");
        // Each parameter gets the ID that the compiled flow assigned to the alias, so the run
        // resolves "raw", "table" and "last".
        Action<DataParserAction>(flow, "Cast").InputParameter.Value = Id(flow, "raw");
        Action<DataParserAction>(flow, "Table").InputParameter.Value = Id(flow, "table");
        Action<ReturnAction>(flow, "Done").ReturnParameters[1].Parameter.Value = Id(flow, "last");
        // A condition without an operator compares for equality.
        Action<DataParserAction>(flow, "Table").ParseParameters[0].OrConstraint[0].Constraint[0].Operator = null;
        // Amount is typed double, so the integers 7 and 2 are stored as 7.0 and 2.0. That is why
        // the returned row is compared with 2.0, the Amount of the third row added.
        DataTable table = new();
        table.Columns.Add("City");
        table.Columns.Add("Amount", typeof(double));
        table.Rows.Add("Delft", 10.5);
        table.Rows.Add("Utrecht", 7);
        table.Rows.Add("Delft", 2);

        // The input's ID is null; the flow matches it by the name "table" and the DataTable type.
        ReturnAction done = await Run(scope, flow, new ActionVariable(null, "table", table, ActionVariableTypes.DataTable));

        Assert.Equal("order.json Acme 5 Acme Acme 12.5", done.ReturnResults[0].Variable);
        // The parser's numbers must come out as doubles, because a List<double> is only equal to
        // the local variable if the element types match.
        Assert.Equal(new List<double> { 12.5, 30 }, Local(flow, "Json", "amounts"));
        Assert.Equal(true, Local(flow, "Json", "paid"));
        Assert.Equal(new List<double> { 2, 5 }, Local(flow, "Xml", "values"));
        Assert.Equal(new List<double> { 17, 42.5 }, Local(flow, "Regex", "numbers"));
        Assert.Equal(2.0, ((DataRow)done.ReturnResults[1].Variable)["Amount"]);
    }

    /// <summary>
    /// Runs files-save.yaml against a fresh temporary folder and records every download request the
    /// service raises.
    /// </summary>
    [Fact]
    public async Task FilesAreSavedIncrementedOrOverwrittenThenLoadedAndDownloaded()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IAction flow = Compile(scope, "files-save.yaml");
        Action<DownloadAction>(flow, "GetNote").FileData.Value = Id(flow, "note");
        // A new uniquely named folder keeps files from earlier runs from shifting the numbered
        // names such as "note (1).txt".
        string dir = Directory.CreateTempSubdirectory("silver-save-").FullName;
        List<(string Name, string Text)> downloads = new();
        IActionService actions = Get<IActionService>(scope);
        // The first download is confirmed and every later one fails with an IOException. The flow
        // therefore sees one success and one failure, and the exception's message appears in the
        // returned text.
        actions.OnDownloadFile += (_, name, data, done, _) =>
        {
            downloads.Add((name, System.Text.Encoding.UTF8.GetString(data)));
            if (downloads.Count == 1) done.SetResult(true); else done.SetException(new IOException("The browser went away."));
        };

        ReturnAction result = await Run(scope, flow, new ActionVariable(null, "dir", dir, ActionVariableTypes.String));

        // Order() makes the comparison independent of the order in which Directory.GetFiles lists
        // the files.
        Assert.Equal(["note (1).txt", "note.txt"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        Assert.Equal("Bye", File.ReadAllText(Path.Combine(dir, "note.txt")));
        // The "Listed" action keeps a name-to-bytes dictionary; only its keys are compared,
        // sorted.
        Assert.Equal(["note.txt", "order.json"], ((Dictionary<string, byte[]>)Local(flow, "Listed", "FileCollection")).Keys.Order());
        Assert.Equal("Hello", File.ReadAllText(Path.Combine(dir, "note (1).txt")));
        Assert.Equal([("note (1).txt", "Bye"), ("text.txt", "From note.txt")], downloads);
        Assert.Equal("note.txt note (1).txt False False The browser went away. 2 2", result.ReturnResults[0].Variable);
    }

    /// <summary>
    /// Feeds a PNG, a BMP, a PDF and an HTML string through files-convert.yaml. It checks the
    /// image, PDF and zip outputs that the named actions left.
    /// </summary>
    [Fact]
    public async Task ImagesPdfsAndArchivesAreConverted()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IAction flow = Compile(scope, "files-convert.yaml");
        // The zip's third file parameter must hold the ID of the "small" output, like the other
        // by-ID parameters.
        Action<ConvertorAction>(flow, "Pack").ZipSettings.Files.Parameters[2].Value = Id(flow, "small");
        byte[] png = Png(60, 40);
        using MemoryStream bmp = new();
        // ImageSharp writes an empty 30×30 RGBA image as a BMP, giving a second image format as
        // input.
        SixLabors.ImageSharp.ImageExtensions.SaveAsBmp(new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(30, 30), bmp);
        // The PDF input is produced by the same generator service that the flow uses, converted
        // from the PNG with default settings.
        byte[] pdf = Get<ISilverPdfGenerator>(scope).ConvertImageToPdf(png, new Silver.Models.ViewModels.PdfGeneratorSettings());
        using MemoryStream webKit = await Get<ISilverPdfGenerator>(scope).HtmlStringToPdfAsync(new() { HtmlString = "<p>Hi</p>", Engine = Silver.Models.ViewModels.PdfGeneratorSettings.RenderingEngine.WebKit, Password = "pw" });
        // An encrypted PDF carries an /Encrypt entry in its trailer, so this confirms that the
        // WebKit engine applied the password.
        Assert.Contains("/Encrypt", System.Text.Encoding.ASCII.GetString(webKit.ToArray()));

        await Run(scope, flow, new ActionVariable(null, "photo", png, ActionVariableTypes.Data), new ActionVariable(null, "sketch", bmp.ToArray(), ActionVariableTypes.Data),
            new ActionVariable(null, "doc", pdf, ActionVariableTypes.Data), new ActionVariable(null, "page", "<p>Hi</p>", ActionVariableTypes.String));

        using SKCodec small = SKCodec.Create(new MemoryStream((byte[])Local(flow, "Small", "FileData")));
        // One tuple checks the format and both dimensions together: the 60×40 photo scaled to
        // 20×10.
        Assert.Equal((SKEncodedImageFormat.Jpeg, 20, 10), (small.EncodedFormat, small.Info.Width, small.Info.Height));
        Assert.Equal(SKEncodedImageFormat.Jpeg, SKCodec.Create(new MemoryStream((byte[])Local(flow, "Shot", "FileData"))).EncodedFormat);
        // Every PDF starts with the "%PDF" header, so these bytes prove only that Paper and Print
        // produced a PDF.
        Assert.All(new[] { "Paper", "Print" }, name => Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString((byte[])Local(flow, name, "FileData"))));
        Assert.Equal("pdf", Local(flow, "Shot", "DataType"));
        using System.IO.Compression.ZipArchive zip = new(new MemoryStream((byte[])Local(flow, "Pack", "FileData")));
        // Entries are compared in archive order; the JPEG entry must be byte-for-byte the "Small"
        // output.
        Assert.Equal(["a.txt Hello", "page.txt Page <p>Hi</p>", "small.jpg " + Convert.ToBase64String((byte[])Local(flow, "Small", "FileData"))],
            zip.Entries.Select(e => e.Name + " " + (e.Name.EndsWith(".jpg") ? Convert.ToBase64String(Read(e)) : System.Text.Encoding.UTF8.GetString(Read(e)))));
    }

    /// <summary>
    /// Exports templates filled with customer "Acme" and city "Delft", then opens the Office
    /// outputs with the Open XML SDK and compares the text outputs directly.
    /// </summary>
    [Fact]
    public async Task TemplatesAreExportedAsOfficeRazorTextAndXslt()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IAction flow = Compile(scope, "files-export.yaml");

        await Run(scope, flow, new ActionVariable(null, "customer", "Acme", ActionVariableTypes.String), new ActionVariable(null, "city", "Delft", ActionVariableTypes.String));

        // Opened read-only from memory; InnerText joins all the text runs in the body.
        using (DocumentFormat.OpenXml.Packaging.WordprocessingDocument letter = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(new MemoryStream((byte[])Local(flow, "Letter", "ExportResult")), false))
        {
            Assert.Equal("Dear Acme, you owe 12.", letter.MainDocumentPart.Document.Body.InnerText);
        }

        using (DocumentFormat.OpenXml.Packaging.SpreadsheetDocument sheet = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(new MemoryStream((byte[])Local(flow, "Sheet", "ExportResult")), false))
        {
            List<DocumentFormat.OpenXml.Spreadsheet.Cell> cells = sheet.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().ToList();
            // The second cell must be stored as a number with value 12, not as text.
            Assert.Equal(("Customer Acme", "12", DocumentFormat.OpenXml.Spreadsheet.CellValues.Number), (cells[0].InnerText, cells[1].CellValue.Text, cells[1].DataType.Value));
        }

        // For each action the trimmed ExportResult is used, or its Error when ExportResult is
        // null. A failing export therefore shows its message in place of the expected text.
        Assert.Equal(["<p>Acme of Delft</p>", "{ \"name\": \"Acme\", \"city\": \"Delft\" }", "<order name=\"Acme\" city=\"Delft\"/>", "<p>Acme of Delft</p>", "<order name=\"Acme\" city=\"in Delft\" />"],
            new[] { "Card", "Data", "Feed", "Page", "Transform" }.Select(name => ((string)Local(flow, name, "ExportResult"))?.Trim() ?? (string)Local(flow, name, "Error")));
    }
}
