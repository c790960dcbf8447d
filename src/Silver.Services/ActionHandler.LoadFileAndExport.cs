/*
 * Prepares two kinds of actions before they run: loading files from disk into action variables,
 * and exporting data through a template. Each preparation method resolves its inputs and catches
 * failures into the action's success and error state. It then publishes the declared local
 * variables so later actions can read them, while OutgoingAuthorizationProblemException is always
 * rethrown rather than recorded. An export first needs a supported template extension. It is then
 * bound to parameters and rendered by an Office, Razor or text-substitution path, and JSON or XML
 * output is parsed for well-formedness. XSLT exports take a separate path with their own parameter
 * resolution and error messages.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Razor.Templating.Core;
using Silver.BusinessEntities;
using Silver.BusinessControllers;
using Silver.Application;
using Silver.Models.Actions;
using Silver.Models.SilverModels;
using Silver.Security;
using Silver.Configuration;
using Silver.Core;

namespace Silver.Services
{
    public partial class ActionHandler
    {
        /// <summary>
        /// Fills LocalVariables in two passes: first the data variables for the loading mode, then
        /// Error, Success and ResultFound. The second pass must come after the first because
        /// ResultFound depends on the data variables already added. A missing file or directory is
        /// not an error here: the switch adds nothing, and ResultFound ends up false.
        /// </summary>
        private async Task PreRunLoadFileAction(LoadFileAction loadFileAction)
        {
            await LogDebug(loadFileAction);
            try
            {
                // Collects name-to-bytes pairs for the list and directory modes; it is published
                // as a FileCollection variable only when at least one file was read.
                var files = new Dictionary<string, byte[]>();
                switch (loadFileAction.LoadingFileType)
                {
                    case LoadingFileTypes.File:

                        // The path parameter is evaluated first and then made absolute through the
                        // solution's directory settings, so a relative path depends on that
                        // configuration.
                        var filePath = solution.Configuration.DirectoryManagement.GetAbsolutePath(GetParameterValue(loadFileAction.Path, loadFileAction));

                        if (File.Exists(filePath))
                        {
                            try
                            {
                                // Read the file into a byte array
                                byte[] fileBytes = File.ReadAllBytes(filePath);
                                var fileName = Path.GetFileName(filePath);
                                var fileExtension = Path.GetExtension(filePath);
                                Console.WriteLine($"File loaded successfully. Size: {fileBytes.Length} bytes");

                                // Each declared local variable whose LocalName matches a case
                                // below gets the matching file detail. Any other name hits
                                // continue and is not added, which leaves Error, Success and
                                // ResultFound to the second pass.
                                var localVariablesMeta = loadFileAction.GetLocalVariables();
                                foreach (var localVariableMeta in localVariablesMeta)
                                {

                                    var actionVariable = new ActionVariable(loadFileAction, localVariableMeta, "Local");
                                    switch (localVariableMeta.LocalName)
                                    {
                                        case "ActionName":
                                            actionVariable.Variable = loadFileAction.Name;
                                            break;
                                        case "ActionDescription":
                                            actionVariable.Variable = loadFileAction.Description;
                                            break;
                                        case "Path":
                                            actionVariable.Variable = filePath;
                                            break;
                                        case "FileName":
                                            actionVariable.Variable = fileName;
                                            break;
                                        case "Data":
                                            actionVariable.Variable = fileBytes;
                                            break;
                                        case "File":
                                            // File pairs the name with the bytes, e.g. report.pdf
                                            // with its content, so a consumer gets both in one
                                            // value.
                                            actionVariable.Variable = new KeyValuePair<string, byte[]>(fileName, fileBytes);
                                            break;
                                        case "DataType":
                                            // Path.GetExtension keeps the leading dot, so a file
                                            // data.csv gives ".csv".
                                            actionVariable.Variable = fileExtension;
                                            break;
                                        default:
                                            continue;
                                    }
                                    loadFileAction.LocalVariables.Add(actionVariable);

                                }
                            }
                            catch (OutgoingAuthorizationProblemException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // A read failure is rewrapped with the path in the message; the
                                // outer catch then turns it into an action failure.
                                throw new IOException($"Error reading file '{filePath}': {ex.Message}", ex);
                            }

                        }
                        break;
                    case LoadingFileTypes.FilesInList:

                        files = new Dictionary<string, byte[]>();

                        // Each parameter is evaluated and made absolute like the single-file path;
                        // paths that don't exist are skipped silently.
                        foreach (var filePathParam in loadFileAction.Files.Parameters)
                        {
                            var filePathParamResult = solution.Configuration.DirectoryManagement.GetAbsolutePath(GetParameterValue(filePathParam, loadFileAction));

                            if (File.Exists(filePathParamResult))
                            {
                                // Read the file into a byte array
                                byte[] fileBytes = File.ReadAllBytes(filePathParamResult);
                                var fileName = Path.GetFileName(filePathParamResult);

                                // Keys are bare file names, so two paths ending in the same name
                                // make Dictionary.Add throw. The outer catch records that as an
                                // action failure, and no collection is published.
                                files.Add(fileName, fileBytes);
                            }
                        }
                        break;
                    case LoadingFileTypes.Directory:
                        var directoryPath = solution.Configuration.DirectoryManagement.GetAbsolutePath(GetParameterValue(loadFileAction.Path, loadFileAction));

                        if (Directory.Exists(directoryPath))
                        {
                            try
                            {
                                files = new Dictionary<string, byte[]>();

                                // An empty filter falls back to "*.*". Directory.GetFiles with a
                                // pattern searches only the top directory, not subfolders.
                                var searchTerm = String.IsNullOrEmpty(loadFileAction.DirectoryFileFilter) ? "*.*" : loadFileAction.DirectoryFileFilter;
                                string[] filesPath = Directory.GetFiles(directoryPath, searchTerm);
                                foreach (var directoryFilePath in filesPath)
                                {
                                    // Read the file into a byte array
                                    byte[] fileBytes = File.ReadAllBytes(directoryFilePath);
                                    var fileName = Path.GetFileName(directoryFilePath);
                                    Console.WriteLine($"File loaded successfully. Size: {fileBytes.Length} bytes");

                                    files.Add(fileName, fileBytes);
                                }
                            }
                            catch (OutgoingAuthorizationProblemException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                throw new IOException($"Error reading directory '{directoryPath}': {ex.Message}", ex);
                            }

                        }
                        break;
                }

                if (files != null && files.Count > 0)
                {
                    // The collection is described by a fresh FileCollection meta whose FileType
                    // comes from the action. The variable copies its FileType and LocalName, so it
                    // carries the FileCollection name that ResultFound checks.
                    var fileCollectionAVM = new ActionVariableMeta(loadFileAction, "FileCollection", "FileCollection", "FileCollection", ActionVariableTypes.FileCollection) { RequiresType = true, FileType = loadFileAction.FileType };
                    loadFileAction.LocalVariables.Add(new ActionVariable(loadFileAction, fileCollectionAVM.Name, files, ActionVariableTypes.FileCollection) { FileType = fileCollectionAVM.FileType, LocalName = fileCollectionAVM.LocalName });
                }
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Ordinary failures are recorded on the action instead of propagating, so the
                // second pass below still runs and publishes Error and Success.
                SetActionFailure(loadFileAction, ex.Message);
            }

            // ResultFound needs SuccessStatus and at least one Data, File or FileCollection
            // variable that HasResultValue accepts. For example, when the file was not found no
            // such variable exists, so the result is false.
            loadFileAction.ResultFoundStatus = loadFileAction.SuccessStatus && loadFileAction.LocalVariables.Any(variable => (variable.LocalName == "Data" || variable.LocalName == "File" || variable.LocalName == "FileCollection") && HasResultValue(variable.Variable));
            var localVariablesValues = loadFileAction.GetLocalVariables();
            foreach (var localVariableValue in localVariablesValues)
            {
                var actionVariable = new ActionVariable(loadFileAction, localVariableValue, "Local");
                switch (localVariableValue.LocalName)
                {
                    case "Error":
                        actionVariable.Variable = loadFileAction.ErrorMessage;
                        break;
                    case "Success":
                        actionVariable.Variable = loadFileAction.SuccessStatus;
                        break;
                    case "ResultFound":
                        actionVariable.Variable = loadFileAction.ResultFoundStatus;
                        break;
                    default:
                        continue;
                }
                loadFileAction.LocalVariables.Add(actionVariable);
            }
        }

        /// <summary>
        /// Resets the outcome and drops earlier ExportResult, Success and Error variables so a
        /// repeated run starts clean, then either delegates to the XSLT path or renders here.
        /// Failures other than OutgoingAuthorizationProblemException end with SuccessStatus false
        /// and the exception message as ErrorMessage. The local variables are rebuilt in either
        /// case.
        /// </summary>
        private async Task PreRunExportAction(ExportAction exportAction)
        {
            await LogDebug(exportAction);

            exportAction.SuccessStatus = false;
            exportAction.ErrorMessage = null;
            exportAction.LocalVariables.RemoveAll(v => v.LocalName is "ExportResult" or "Success" or "Error");

            if (exportAction.IsXslt)
            {
                await PreRunXsltExportAction(exportAction);
                return;
            }

            object result = null;
            string templateExtension = "";
            try
            {
                // Detect template extension to decide rendering method
                templateExtension = Path.GetExtension(exportAction.TemplateName);
                // The extension is checked before any path or parameter work, ignoring case. An
                // unsupported template therefore fails fast, with its extension in the error
                // message.
                switch (templateExtension.ToLowerInvariant())
                {
                    case ".docx":
                    case ".dotx":
                    case ".xlsx":
                    case ".cshtml":
                    case ".json":
                    case ".xml":
                    case ".html":
                        break;
                    default:
                        throw new System.NotSupportedException("Unsupported export template extension: " + templateExtension);
                }

                // ResolveTemplatePath combines the application path, folder and template name.
                // This path is read by the Office and text branches, while the Razor branch builds
                // its own view path.
                var templatePath = OfficeTemplateRenderer.ResolveTemplatePath(SilverApplication.Instance.Configuration.ApplicationPath, exportAction.FolderName, exportAction.TemplateName);
                var ViewData = new Dictionary<String, object>();
                // A missing parameter collection is treated as empty, which gives an empty
                // ViewData.
                foreach (var parameter in exportAction.TemplateParameters?.Parameters ?? new System.Collections.ObjectModel.ObservableCollection<SilverParameter>())
                {
                    object value;
                    switch (parameter.ParameterType)
                    {
                        case SilverParameterType.IndexVariable:
                            // An index variable is looked up by ID first and by name second. If
                            // neither lookup finds it, the export fails with the parameter name in
                            // the message.
                            var actionVariableIndex = GetAvailableSourceByID(exportAction, parameter.Value) ?? GetAvailableSourceByName<object>(exportAction, parameter.Value);
                            value = (actionVariableIndex ?? throw new InvalidOperationException("Template parameter '" + parameter.Name + "' refers to an unavailable variable.")).Variable;
                            break;
                        case SilverParameterType.BusinessEntityParameter:
                            var actionVariableBusinessEntity = GetAvailableSourceByName<IBusinessEntity>(exportAction, parameter.Value);
                            value = actionVariableBusinessEntity?.Variable ?? throw new InvalidOperationException("Template parameter '" + parameter.Name + "' requires a business entity.");
                            break;
                        case SilverParameterType.ListParameter:
                            var actionVariableSBEList = GetAvailableSourceByName<SilverBusinessEntityList>(exportAction, parameter.Value);
                            value = actionVariableSBEList?.Variable ?? throw new InvalidOperationException("Template parameter '" + parameter.Name + "' requires an entity list.");
                            break;
                        default:
                            ActionVariable actionVariableRaw = null;
                            // For extensions that OfficeTemplateRenderer.Supports accepts, a
                            // Variable written as $$Name$$ is bound to the variable's object
                            // rather than text; e.g. $$Customer$$ looks up Customer by name.
                            // IntValue constants keep their type, checked as int, then double,
                            // then date. Anything else, or a lookup that finds nothing, falls
                            // through to GetParameterValue.
                            if (Silver.Services.OfficeTemplateRenderer.Supports(templateExtension) && parameter.ParameterType == SilverParameterType.Variable
                                && Regex.IsMatch(parameter.Value ?? "", @"^\$\$[^$]+\$\$$")
                                && (actionVariableRaw = GetAvailableSourceByName<object>(exportAction, parameter.Value[2..^2])) != null)
                                value = actionVariableRaw.Variable;
                            else if (Silver.Services.OfficeTemplateRenderer.Supports(templateExtension) && parameter.ParameterType == SilverParameterType.IntValue && parameter.IntValue != null)
                                value = parameter.IntValue.Value;
                            else if (Silver.Services.OfficeTemplateRenderer.Supports(templateExtension) && parameter.ParameterType == SilverParameterType.IntValue && parameter.DoubleValue != null)
                                value = parameter.DoubleValue.Value;
                            else if (Silver.Services.OfficeTemplateRenderer.Supports(templateExtension) && parameter.ParameterType == SilverParameterType.IntValue && parameter.DateTimeValue != null)
                                value = parameter.DateTimeValue.Value;
                            else
                                value = GetParameterValue(parameter, exportAction);
                            break;
                    }
                    // A duplicate parameter name makes Add throw, and the catch records that as an
                    // export failure.
                    ViewData.Add(parameter.Name, value);
                }

                switch (templateExtension.ToLower())
                {
                    case ".docx":
                    case ".dotx":
                    case ".xlsx":
                        result = OfficeTemplateRenderer.Render(templatePath, ViewData);
                        await LogDebug(exportAction, ActionLogPoint.PostProcessing);
                        break;
                    case ".cshtml":
                        // The Razor view path is rooted and uses forward slashes; e.g. folder
                        // Reports and template Invoice.cshtml give
                        // /Xml/Templates/Reports/Invoice.cshtml. The model is an empty list, so
                        // all data reaches the view through ViewData.
                        var razorViewPath = "/" + Path.Combine("Xml", "Templates", exportAction.FolderName, exportAction.TemplateName).Replace('\\', '/');
                        result = await RazorTemplateEngine.RenderAsync<List<string>>(
                            razorViewPath,
                            new List<string>(),
                            ViewData);
                        await LogDebug(exportAction, ActionLogPoint.PostProcessing);
                        break;
                    case ".json":
                    case ".xml":
                    case ".html":
                        var content = File.ReadAllText(templatePath);

                        // The text engine works on strings, so every value is turned into text
                        // with ToString, and null becomes an empty string.
                        var values = new Dictionary<string, string>();

                        foreach (var viewDataItem in ViewData)
                        {
                            values.Add(viewDataItem.Key, viewDataItem.Value?.ToString() ?? "");
                        }

                        result = valueEvaluatorService.GetParameterValue(content, values);
                        // JSON and XML output is parsed after substitution. A template whose
                        // substituted values break the syntax therefore fails the export instead
                        // of returning malformed text.
                        ValidateTextExportOutput((string)result, templateExtension);
                        await LogDebug(exportAction, ActionLogPoint.PostProcessing);
                        break;

                    default:
                        throw new System.NotSupportedException("Unsupported export template extension: " + templateExtension);
                }
                exportAction.SuccessStatus = true;
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The result is cleared so a failed run publishes no partial output as
                // ExportResult.
                result = null;
                exportAction.SuccessStatus = false;
                exportAction.ErrorMessage = ex.Message;
            }


            var localVariablesValues = exportAction.GetLocalVariables();
            foreach (var localVariableValue in localVariablesValues)
            {
                // Any existing variable with the same LocalName is removed before adding, so a
                // repeated run replaces values instead of piling them up. Unrecognised names get a
                // null value.
                exportAction.LocalVariables.RemoveAll(v => v.LocalName == localVariableValue.LocalName);
                var actionVariable = new ActionVariable(exportAction, localVariableValue, "Local")
                {
                    Variable = localVariableValue.LocalName switch
                    {
                        "ActionName" => exportAction.Name,
                        "ActionDescription" => exportAction.Description,
                        "TemplateName" => exportAction.TemplateName,
                        "TemplateExtension" => templateExtension?.ToLower(),
                        "ExportResult" => result,
                        "Success" => exportAction.SuccessStatus,
                        "Error" => exportAction.ErrorMessage,
                        _ => null
                    }
                };
                exportAction.LocalVariables.Add(actionVariable);
            }
        }

        /// <summary>
        /// Follows the same steps as the plain export but renders through XsltTemplateService.
        /// Parameters become a case-sensitive name-to-value map, with each value from
        /// ResolveXsltParameter. Variable bindings with an empty value are left out entirely.
        /// </summary>
        private async Task PreRunXsltExportAction(ExportAction action)
        {
            action.SuccessStatus = false;
            action.ErrorMessage = null;
            action.LocalVariables.RemoveAll(v => v.LocalName is "ExportResult" or "Success" or "Error");
            string result = null;
            try
            {
                var values = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var parameter in action.TemplateParameters?.Parameters ?? new System.Collections.ObjectModel.ObservableCollection<SilverParameter>())
                {
                    if (parameter.ParameterType == SilverParameterType.Variable && string.IsNullOrEmpty(parameter.Value)) continue;
                    // A blank name, or a name already in the map, stops the export with an
                    // XsltExportException.
                    if (string.IsNullOrWhiteSpace(parameter.Name) || !values.TryAdd(parameter.Name, ResolveXsltParameter(action, parameter)))
                        throw new XsltExportException("XSLT parameter bindings must have unique nonempty names.");
                }
                result = XsltTemplateService.RenderFile(
                    SilverApplication.Instance.Configuration.ApplicationPath,
                    action.FolderName,
                    action.TemplateName,
                    values,
                    action.XsltOutputFormat);
                await LogDebug(action, ActionLogPoint.PostProcessing);
                action.SuccessStatus = true;
            }
            catch (OutgoingAuthorizationProblemException) { throw; }
            catch (Exception error)
            {
                result = null;
                // Only an XsltExportException message reaches the Error variable as it is.
                // Cancellation gets a fixed text, and every other exception is reported with a
                // general message instead of its own text.
                action.ErrorMessage = error is XsltExportException || error is OperationCanceledException
                    ? (error is OperationCanceledException ? "XSLT export was cancelled." : error.Message)
                    : "XSLT export failed while resolving inputs or reading the template.";
            }

            foreach (var metadata in action.GetLocalVariables())
            {
                action.LocalVariables.RemoveAll(v => v.LocalName == metadata.LocalName);
                action.LocalVariables.Add(new ActionVariable(action, metadata, "Local")
                {
                    Variable = metadata.LocalName switch
                    {
                        "ActionName" => action.Name,
                        "ActionDescription" => action.Description,
                        "TemplateName" => action.TemplateName,
                        "TemplateExtension" => Path.GetExtension(action.TemplateName)?.ToLowerInvariant(),
                        "ExportResult" => result,
                        "Success" => action.SuccessStatus,
                        "Error" => action.ErrorMessage,
                        _ => null
                    }
                });
            }
        }

        /// <summary>
        /// Throws FormatException when .json or .xml output is not well formed; any other
        /// extension, such as .html, passes without checks. The caller's catch turns the exception
        /// into the action's error message.
        /// </summary>
        private static void ValidateTextExportOutput(string result, string extension)
        {
            if (extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                try { using var document = JsonDocument.Parse(result); }
                catch { throw new FormatException("Export template generated invalid JSON."); }
            }
            else if (extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using var stringReader = new StringReader(result);
                    // DTDs are prohibited and no resolver is set, so the reader loads no external
                    // content. Document conformance requires a single root element.
                    var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, ConformanceLevel = System.Xml.ConformanceLevel.Document };
                    using var xml = System.Xml.XmlReader.Create(stringReader, settings);
                    // Reading to the end forces the whole document to be parsed; the nodes
                    // themselves are ignored.
                    while (xml.Read()) { }
                }
                catch { throw new FormatException("Export template generated invalid XML."); }
            }
        }
        /// <summary>
        /// Finds the value for one XSLT binding. A value wrapped as $$...$$ is unwrapped and
        /// treated as a variable reference. Candidates are searched in order: local, incoming,
        /// cascaded, then index variables. Each is matched by ID, bare name, or the name with a
        /// Local:, Parameter:, Cascaded: or Index: prefix, and the first match wins. For example,
        /// $$Total$$ matches a variable named Local:Total.
        /// </summary>
        private object ResolveXsltParameter(ExportAction action, SilverParameter parameter)
        {
            string sourceName = parameter.Value;
            bool idReference = Regex.IsMatch(sourceName ?? "", @"^\$\$[^$]+\$\$$");
            if (idReference) sourceName = sourceName[2..^2];
            var available = action.LocalVariables.Concat(action.IncomingVariable).Concat(action.IncomingCascadedVariables).Concat(action.IncomingIndexVariables);
            var actionVariable = available.FirstOrDefault(v => v.ID == sourceName || v.Name == sourceName || v.Name == "Local:" + sourceName || v.Name == "Parameter:" + sourceName || v.Name == "Cascaded:" + sourceName || v.Name == "Index:" + sourceName);
            switch (parameter.ParameterType)
            {
                case SilverParameterType.IndexVariable:
                case SilverParameterType.BusinessEntityParameter:
                case SilverParameterType.ListParameter:
                    if (actionVariable == null) throw new XsltExportException("An XSLT input variable is unavailable.");
                    return actionVariable.Variable;
                case SilverParameterType.Variable:
                    if (idReference && actionVariable != null) return actionVariable.Variable;
                    // A reference that names a scope, e.g. $$Index:Row$$, must be found, or the
                    // export fails. A plain reference like $$Row$$ that finds nothing falls back
                    // to GetParameterValue.
                    if (idReference && Regex.IsMatch(sourceName, @"^(Local|Parameter|Cascaded|Index):[^.]+$")) throw new XsltExportException("An XSLT input variable is unavailable.");
                    return GetParameterValue(parameter, action);
                case SilverParameterType.BusinessEntityProperty:
                    if (actionVariable != null) return actionVariable.Variable;
                    // When no variable matches, the raw parameter value names a property of the
                    // handler's BusinessEntity. If there is no entity or no such property, the
                    // export fails.
                    var property = BusinessEntity?.Properties?.FirstOrDefault(p => p.Name == parameter.Value);
                    if (property == null) throw new XsltExportException("An XSLT business property is unavailable.");
                    return property.Value;
                case SilverParameterType.IntValue:
                    // Typed constants take precedence in the order int, double, date. Only then is
                    // the raw string used, and a null one is an error.
                    if (parameter.IntValue.HasValue) return parameter.IntValue.Value;
                    if (parameter.DoubleValue.HasValue) return parameter.DoubleValue.Value;
                    if (parameter.DateTimeValue.HasValue) return parameter.DateTimeValue.Value;
                    if (parameter.Value == null) throw new XsltExportException("An XSLT constant binding is missing a value.");
                    return parameter.Value;
                case SilverParameterType.Custom:
                    return GetParameterValue(parameter, action);
                default:
                    throw new XsltExportException("Unsupported XSLT parameter binding mode.");
            }
        }
    }
}
