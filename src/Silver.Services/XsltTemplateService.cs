/*
 * Compiles each XSLT stylesheet once and renders it with the caller's values. RenderFile checks
 * the output format and the template path, then takes the compiled stylesheet from Load. It binds
 * each value as a parameter argument and as an element of the input document, transforms, and
 * checks the result when xml or json was asked. Load keeps compiled stylesheets in a process-wide
 * cache keyed by path and recompiles when the file's last write time or length changes. Every
 * rejection is raised as XsltExportException.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace Silver.Services;

// Renders an XSLT template of Xml/Templates (an Export action with ExportType "Xslt"). The values are bound to the
// stylesheet's top-level xsl:param elements (XsltInputAdapter.ToArgument) and also form its input document:
// <Parameters><Value name="..." type="...">...</Value></Parameters>. A parameter marked required="yes" (XSLT 3.0 syntax)
// must be bound. Stylesheets may use neither scripts, document() nor xsl:include/xsl:import.
public static class XsltTemplateService
{
    private static readonly XNamespace Xsl = "http://www.w3.org/1999/XSL/Transform";
    /// <summary>
    /// Shared by all threads; an entry is replaced when its file changes but is never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CompiledTemplate> Cache = new();

    private sealed record CompiledTemplate(DateTime LastWriteUtc, long Length, XslCompiledTransform Transform, List<XsltParameterDefinition> Parameters);

    // outputFormat: xml or json (the result is checked to be well-formed), html or text; empty takes the stylesheet's xsl:output as is.
    public static string RenderFile(string appPath, string folder, string template, Dictionary<string, object> values, string outputFormat)
    {
        // Null or blank means no check. html, text and txt pass validation but change nothing;
        // only xml and json lead to a check of the result.
        var format = (outputFormat ?? "").Trim().ToLowerInvariant();
        if (format is not ("" or "xml" or "json" or "html" or "text" or "txt"))
            throw new XsltExportException("Unsupported XSLT output format. Use Xml, Json, Html or Text.");

        string path;
        try
        {
            // A bad path keeps its message but comes out as XsltExportException, like every other
            // rejection.
            path = OfficeTemplateRenderer.ResolveTemplatePath(appPath, folder, template);
        }
        catch (ArgumentException error)
        {
            throw new XsltExportException(error.Message);
        }
        if (Path.GetExtension(path).ToLowerInvariant() is not (".xsl" or ".xslt"))
            throw new XsltExportException("An XSLT template must be an .xsl or .xslt file.");
        if (!File.Exists(path))
            throw new XsltExportException("The XSLT template was not found.");

        var compiled = Load(path);
        var arguments = new XsltArgumentList();
        var input = new XElement("Parameters");
        foreach (var (name, value) in values ?? new Dictionary<string, object>())
        {
            // The key is matched against the full, prefixed name first, then against the local
            // name. A key "total" therefore finds a parameter "my:total" when none is named
            // "total" outright, and among several with that local name the first declared one
            // wins. A key that matches no top-level parameter throws.
            var definition = compiled.Parameters.FirstOrDefault(p => p.Name == name)
                ?? compiled.Parameters.FirstOrDefault(p => p.LocalName == name)
                ?? throw new XsltExportException($"The XSLT template declares no parameter '{name}'.");
            // A value whose argument form is null is bound as an empty string, so it still counts
            // as bound for the required check.
            arguments.AddParam(definition.LocalName, definition.NamespaceUri, XsltInputAdapter.ToArgument(value) ?? "");
            var element = XsltInputAdapter.ToXml(value);
            element.SetAttributeValue("name", name);
            input.Add(element);
        }
        // Only the first unbound required parameter is named in the error.
        var missing = compiled.Parameters.FirstOrDefault(p => p.Required && arguments.GetParam(p.LocalName, p.NamespaceUri) == null);
        if (missing != null)
            throw new XsltExportException($"The XSLT parameter '{missing.Name}' is required.");

        string result;
        try
        {
            // The cached transform's settings are cloned rather than changed, since later
            // renderings share them. UTF-8 without a byte order mark keeps a leading BOM character
            // out of the returned string.
            var settings = compiled.Transform.OutputSettings!.Clone();
            settings.Encoding = new UTF8Encoding(false);
            settings.CloseOutput = false;
            using var output = new MemoryStream();
            using (var writer = XmlWriter.Create(output, settings))
                compiled.Transform.Transform(new XDocument(input).CreateReader(), arguments, writer);
            result = Encoding.UTF8.GetString(output.ToArray());
        }
        catch (XsltException error)
        {
            throw new XsltExportException("The XSLT template failed: " + error.Message);
        }

        if (format == "xml")
            CheckXml(result);
        else if (format == "json")
            CheckJson(result);
        return result;
    }

    private static CompiledTemplate Load(string path)
    {
        var file = new FileInfo(path);
        // A cache hit needs both the recorded last write time and the recorded length to match the
        // file on disk.
        if (Cache.TryGetValue(path, out var cached) && cached.LastWriteUtc == file.LastWriteTimeUtc && cached.Length == file.Length)
            return cached;

        XDocument stylesheet;
        try
        {
            using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            stylesheet = XDocument.Load(reader);
        }
        catch (XmlException error)
        {
            throw new XsltExportException($"The XSLT template is no well-formed XML (line {error.LineNumber}, position {error.LinePosition}).");
        }

        var root = stylesheet.Root;
        if (root == null || root.Name.Namespace != Xsl || root.Name.LocalName is not ("stylesheet" or "transform"))
            throw new XsltExportException("The XSLT template has no xsl:stylesheet root.");

        var parameters = new List<XsltParameterDefinition>();
        // Only direct children of the root are read, so parameters of templates are not collected.
        foreach (var param in root.Elements(Xsl + "param"))
        {
            var name = (string)param.Attribute("name") ?? throw new XsltExportException("An xsl:param of the XSLT template has no name.");
            var colon = name.IndexOf(':');
            var prefix = colon < 0 ? "" : name[..colon];
            var localName = colon < 0 ? name : name[(colon + 1)..];
            // Example: "a:b" under xmlns:a="urn:x" gives the local name b in the namespace urn:x.
            // An undeclared prefix throws.
            var namespaceUri = prefix.Length == 0 ? "" : param.GetNamespaceOfPrefix(prefix)?.NamespaceName
                ?? throw new XsltExportException($"The prefix of the XSLT parameter '{name}' is not declared.");
            var required = param.Attribute("required");
            // XslCompiledTransform knows XSLT 1.0 only: the 3.0 attribute is read here and removed before compiling.
            required?.Remove();
            // The trimmed value is compared case-sensitively, so "Yes" leaves the parameter
            // optional.
            parameters.Add(new XsltParameterDefinition(name, localName, namespaceUri,
                required != null && ((string)required).Trim() is "yes" or "true" or "1"));
        }

        var transform = new XslCompiledTransform();
        try
        {
            // XsltSettings.Default turns off document() and scripts, and with no resolver,
            // external stylesheets are not loaded.
            transform.Load(stylesheet.CreateReader(), XsltSettings.Default, null);
        }
        catch (XsltException error)
        {
            throw new XsltExportException("The XSLT template is invalid: " + error.Message);
        }

        var compiled = new CompiledTemplate(file.LastWriteTimeUtc, file.Length, transform, parameters);
        Cache[path] = compiled;
        return compiled;
    }

    private static void CheckXml(string result)
    {
        try
        {
            // Document conformance requires exactly one root element, so a bare fragment or plain
            // text output fails. Reading to the end is the whole check.
            using var reader = XmlReader.Create(new StringReader(result),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, ConformanceLevel = ConformanceLevel.Document });
            while (reader.Read())
            {
            }
        }
        catch (XmlException)
        {
            throw new XsltExportException("The XSLT template produced invalid XML.");
        }
    }

    private static void CheckJson(string result)
    {
        try
        {
            // Parsed only to find syntax errors; the document is thrown away.
            using var document = JsonDocument.Parse(result);
        }
        catch (JsonException)
        {
            throw new XsltExportException("The XSLT template produced invalid JSON.");
        }
    }
}
