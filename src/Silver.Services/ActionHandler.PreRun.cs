/*
 * Runs three kinds of workflow action for ActionHandler: setting variables (boolean, text, number,
 * date), converting file data into image, PDF or archive bytes, and writing file bytes to disk.
 * Each method does its work inside a try block. Any exception other than
 * OutgoingAuthorizationProblemException is turned into SuccessStatus = false plus ErrorMessage on
 * the action. The method then fills the action's LocalVariables from the metadata returned by
 * GetLocalVariables, so later actions can read results such as Success and Error. Inputs come from
 * earlier actions through GetAvailableSourceByID, GetAvailableSourceByName and GetParameterValue.
 * Only RunSaveFileAction goes on to breakpoint handling, MapIncomingVariables and RunAction for
 * the next action.
 */
using Newtonsoft.Json.Linq;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Models.SilverModels;
using Silver.Security;
using Silver.Services;
using Silver.Utilities;
using SkiaSharp;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Primitives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using System.Data;
using System.Data.Common;
using Silver.Models.ViewModels;
using System.Text.Json;

namespace Silver.Services
{
    public partial class ActionHandler
    {
        /// <summary>
        /// Handles every item that has a TargetVariableMetaId by computing its value and then
        /// storing it in one of two places. If IsUpdate is set, the value is written back into an
        /// existing variable owned by another action. Otherwise it is added to this action's
        /// LocalVariables. The method is async but awaits nothing, so it completes synchronously.
        /// </summary>
        private async Task PreRunSetVariableAction(SetVariableAction setVarAction)
        {
            try
            {
                // Regular and cascaded outgoing metas are searched together, so a target can sit
                // in either list. Concat is lazy, so the sequence is re-enumerated on each
                // FirstOrDefault below.
                var allOutGoingVarMetas = setVarAction.OutgoingVariablesMeta.Concat(setVarAction.OutgoingCascadedVariablesMeta);

                // Items with a blank target meta id are skipped without raising an error.
                foreach (var variableItem in setVarAction.Items.Where(v => !string.IsNullOrWhiteSpace(v.TargetVariableMetaId)))
                {
                    switch (variableItem)
                    {
                        case SetBooleanVariableItem booleanVariable:
                            {
                                // The Or input type evaluates the item's constraint through
                                // EvaluateIfAction. Any other input type uses the fixed
                                // ConstValue.
                                var booleanResult = booleanVariable.InputType == BooleanInputType.Or ? EvaluateIfAction(setVarAction, booleanVariable.OrConstraint) : booleanVariable.ConstValue;

                                if (variableItem.IsUpdate)
                                {
                                    // For updates, the target is first resolved to an available
                                    // variable, then to the action that owns it, and the change is
                                    // made in that owning action rather than in setVarAction.
                                    var variableAv = GetAvailableSourceByID(setVarAction, variableItem.TargetVariable);
                                    var sourceAction = GetActionById(variableAv.SourceActionID);
                                    sourceAction.UpdateVariable(variableAv.ID, booleanResult);
                                }
                                else
                                {
                                    // FirstOrDefault yields null when no outgoing meta matches the
                                    // target id. Each result is stored twice: once tagged "Local"
                                    // and once without the tag, with the same value in both.
                                    var outGoingVariable = allOutGoingVarMetas.FirstOrDefault(o => o.Id == variableItem.TargetVariableMetaId);

                                    // Logging
                                    setVarAction.LocalVariables.Add(new ActionVariable(setVarAction, outGoingVariable, "Local")
                                    {
                                        Variable = booleanResult
                                    });

                                    // Normal
                                    setVarAction.LocalVariables.Add(new ActionVariable(setVarAction, outGoingVariable)
                                    {
                                        Variable = booleanResult,
                                    });
                                }
                            }
                            break;
                        case SetTextVariableItem textVar:
                            {
                                // The input is resolved through GetParameterValue first. Operators
                                // then run in list order, each working on the previous output. For
                                // example, "  ab " with Trim then ToUpper becomes "AB".
                                var sanitizedTextInput = GetParameterValue(textVar.Input, setVarAction);

                                foreach (var operation in textVar.Operators)
                                {
                                    switch (operation.OperatorType)
                                    {
                                        case SetTextVariableOperationsTypes.Replace:
                                            // The first additional input is the text to find and
                                            // the second is its replacement. Fewer than two inputs
                                            // throws on indexing, and the outer catch records that
                                            // as the action's error.
                                            sanitizedTextInput = sanitizedTextInput.Replace(operation.AdditionalInputs[0].Value, operation.AdditionalInputs[1].Value);
                                            break;
                                        case SetTextVariableOperationsTypes.ToLower:
                                            // ToLower and ToUpper without arguments follow the
                                            // current culture's casing rules.
                                            sanitizedTextInput = sanitizedTextInput.ToLower();
                                            break;
                                        case SetTextVariableOperationsTypes.ToUpper:
                                            sanitizedTextInput = sanitizedTextInput.ToUpper();
                                            break;
                                        case SetTextVariableOperationsTypes.Trim:
                                            sanitizedTextInput = sanitizedTextInput.Trim();
                                            break;
                                        case SetTextVariableOperationsTypes.TrimStart:
                                            sanitizedTextInput = sanitizedTextInput.TrimStart();
                                            break;
                                        case SetTextVariableOperationsTypes.TrimEnd:
                                            sanitizedTextInput = sanitizedTextInput.TrimEnd();
                                            break;
                                    }
                                }

                                if (variableItem.IsUpdate)
                                {
                                    var variableAv = GetAvailableSourceByID(setVarAction, variableItem.TargetVariable);
                                    var sourceAction = GetActionById(variableAv.SourceActionID);

                                    sourceAction.UpdateVariable(variableAv.ID, sanitizedTextInput);
                                }
                                else
                                {
                                    var outGoingVariable = allOutGoingVarMetas.FirstOrDefault(o => o.Id == variableItem.TargetVariableMetaId);

                                    // Logging
                                    setVarAction.LocalVariables.Add(new ActionVariable(setVarAction, outGoingVariable, "Local")
                                    {
                                        Variable = sanitizedTextInput
                                    });

                                    // Normal
                                    setVarAction.LocalVariables.Add(new ActionVariable(setVarAction, outGoingVariable)
                                    {
                                        Variable = sanitizedTextInput,
                                    });
                                }
                            }
                            break;
                        case SetNumberVaribaleItem numVar:
                            {
                                // The number input is resolved to text and evaluated as an
                                // expression by mathService. Rounding operators then apply to the
                                // evaluated double.
                                var sanitizedNumberInput = GetParameterValue(numVar.Input, setVarAction);

                                // Act
                                var result = mathService.CalculateExpression(sanitizedNumberInput);

                                // A failed calculation marks the whole action as failed and joins
                                // all error messages with ", ". The continue skips only this item,
                                // so later items still run, and nothing here sets SuccessStatus
                                // back to true.
                                if (result.Result != SilverActionResult.SilverActionsResults.Success)
                                {
                                    setVarAction.SuccessStatus = false;
                                    setVarAction.ErrorMessage = string.Join(", ", result.Errors.Select(error => error.Message));
                                    continue;
                                }

                                // The cast requires ResultObject to hold a boxed double. Any other
                                // type throws InvalidCastException, which the outer catch records.
                                var resultValue = (double)result.ResultObject;

                                foreach (var operation in numVar.Operators)
                                {
                                    // get the additional value, can be null
                                    var decimalPlace = operation.AdditionalInputs.Count > 0 ? operation.AdditionalInputs[0].IntValue : 0;

                                    // The multiplier scales to the requested decimal places. With
                                    // 2 places it is 100: roudup on 3.141 gives Ceiling(314.1) /
                                    // 100 = 3.15, and rounddown gives 3.14. For -3.141, roudup
                                    // gives Ceiling(-314.1) = -314, so -3.14.
                                    var multiplier = Math.Pow(10.0, decimalPlace.Value);

                                    switch (operation.OperatorType)
                                    {
                                        case SetNumberVariableOperationsTypes.roudup:
                                            resultValue = Math.Ceiling(resultValue * multiplier) / multiplier;
                                            break;
                                        case SetNumberVariableOperationsTypes.rounddown:
                                            resultValue = Math.Floor(resultValue * multiplier) / multiplier;
                                            break;
                                        case SetNumberVariableOperationsTypes.round:
                                            // AwayFromZero makes midpoints round outward, so 2.5
                                            // with 0 places gives 3 and -2.5 gives -3, not the
                                            // banker's rounding that Math.Round uses by default.
                                            resultValue = Math.Round(resultValue, decimalPlace.Value, MidpointRounding.AwayFromZero);
                                            break;
                                    }
                                }

                                if (variableItem.IsUpdate)
                                {
                                    var variableAv = GetAvailableSourceByID(setVarAction, variableItem.TargetVariable);
                                    var sourceAction = GetActionById(variableAv.SourceActionID);
                                    sourceAction.UpdateVariable(variableAv.ID, resultValue);
                                }
                                else
                                {
                                    var outGoingVariable = allOutGoingVarMetas.FirstOrDefault(o => o.Id == variableItem.TargetVariableMetaId);

                                    // Act it
                                    // Logging
                                    setVarAction.LocalVariables.Add(new ActionVariable(setVarAction, outGoingVariable, "Local")
                                    {
                                        Variable = resultValue
                                    });

                                    // Normal
                                    setVarAction.LocalVariables.Add(new ActionVariable(setVarAction, outGoingVariable)
                                    {
                                        Variable = resultValue,
                                    });
                                }
                            }
                            break;
                        case SetDateTimeVariableItem dateVar:
                            {
                                // The result starts as local DateTime.Now, so any input type not
                                // handled below keeps the current time. IncomingVar requires the
                                // source variable to hold a boxed DateTime, or the cast throws.
                                var resultDateTime = DateTime.Now;
                                // Once an extraction operator (Time, Day, Week, Month, Year) sets
                                // resultInt, the int is what gets stored, and later date
                                // arithmetic no longer reaches the output. For example, Month then
                                // AddDay 40 stores the original month, while AddDay 40 then Month
                                // stores the shifted month.
                                int? resultInt = null;
                                switch (dateVar.InputType)
                                {
                                    case SetDateTimeInputType.IncomingVar:
                                        var datetimeAv = GetAvailableSourceByID(setVarAction, dateVar.Input.Value);
                                        resultDateTime = (DateTime)datetimeAv.Variable;
                                        break;
                                    case SetDateTimeInputType.DateTime:
                                        resultDateTime = dateVar.Input.DateTimeValue.Value;
                                        break;
                                }

                                foreach (var operation in dateVar.Operators)
                                {
                                    // get the additional value, can be null
                                    var additionalValue = operation.AdditionalInputs.Count > 0 ? operation.AdditionalInputs[0].IntValue : 0;

                                    switch (operation.OperatorType)
                                    {
                                        case SetDateTimeVariableOperationType.AddSec:
                                            resultDateTime = resultDateTime.AddSeconds(additionalValue.Value);
                                            break;
                                        case SetDateTimeVariableOperationType.AddMin:
                                            resultDateTime = resultDateTime.AddMinutes(additionalValue.Value);
                                            break;
                                        case SetDateTimeVariableOperationType.AddHour:
                                            resultDateTime = resultDateTime.AddHours(additionalValue.Value);
                                            break;
                                        case SetDateTimeVariableOperationType.AddDay:
                                            resultDateTime = resultDateTime.AddDays(additionalValue.Value);
                                            break;
                                        case SetDateTimeVariableOperationType.AddMonth:
                                            // AddMonths and AddYears clamp to the last valid day,
                                            // so January 31 plus one month gives the last day of
                                            // February.
                                            resultDateTime = resultDateTime.AddMonths(additionalValue.Value);
                                            break;
                                        case SetDateTimeVariableOperationType.AddYear:
                                            resultDateTime = resultDateTime.AddYears(additionalValue.Value);
                                            break;
                                        case SetDateTimeVariableOperationType.Date:
                                            resultDateTime = resultDateTime.Date;
                                            break;
                                        case SetDateTimeVariableOperationType.Time:
                                            // Time yields only the hour component, so 14:35 gives
                                            // 14.
                                            resultInt = resultDateTime.Hour;
                                            break;
                                        case SetDateTimeVariableOperationType.Day:
                                            resultInt = resultDateTime.Day;
                                            break;
                                        case SetDateTimeVariableOperationType.Week:
                                            // The week number depends on the current culture's
                                            // calendar, week rule and first day of week. The same
                                            // date can therefore give different numbers under
                                            // different cultures, for example around the first
                                            // days of January.
                                            var culture = CultureInfo.CurrentCulture;
                                            var calendar = culture.Calendar;
                                            var weekRule = culture.DateTimeFormat.CalendarWeekRule;
                                            var firstDayOfWeek = culture.DateTimeFormat.FirstDayOfWeek;
                                            resultInt = calendar.GetWeekOfYear(resultDateTime, weekRule, firstDayOfWeek);
                                            break;
                                        case SetDateTimeVariableOperationType.Month:
                                            resultInt = resultDateTime.Month;
                                            break;
                                        case SetDateTimeVariableOperationType.Year:
                                            resultInt = resultDateTime.Year;
                                            break;
                                    }
                                }

                                if (variableItem.IsUpdate)
                                {
                                    var variableAv = GetAvailableSourceByID(setVarAction, variableItem.TargetVariable);
                                    var sourceAction = GetActionById(variableAv.SourceActionID);

                                    // When an extraction operator ran, the boxed int is stored.
                                    // Otherwise the DateTime is stored.
                                    sourceAction.UpdateVariable(variableAv.ID, resultInt.HasValue ? resultInt : (object)resultDateTime);
                                }
                                else
                                {
                                    var outGoingVariable = allOutGoingVarMetas.FirstOrDefault(o => o.Id == variableItem.TargetVariableMetaId);

                                    // Act it
                                    if (resultInt.HasValue)
                                    {
                                        // Logging
                                        setVarAction.LocalVariables.Add(new ActionVariable(setVarAction, outGoingVariable, "Local")
                                        {
                                            Variable = resultInt
                                        });

                                        // Normal
                                        setVarAction.LocalVariables.Add(new ActionVariable(setVarAction, outGoingVariable)
                                        {
                                            Variable = resultInt,
                                        });
                                    }
                                    else
                                    {
                                        // Logging
                                        setVarAction.LocalVariables.Add(new ActionVariable(setVarAction, outGoingVariable, "Local")
                                        {
                                            Variable = resultDateTime
                                        });

                                        // Normal
                                        setVarAction.LocalVariables.Add(new ActionVariable(setVarAction, outGoingVariable)
                                        {
                                            Variable = resultDateTime,
                                        });
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            catch (OutgoingAuthorizationProblemException)
            {
                // Authorization problems are rethrown so they leave the method. Every other
                // exception only marks this action as failed.
                throw;
            }
            catch (Exception e)
            {
                setVarAction.SuccessStatus = false;
                setVarAction.ErrorMessage = e.Message;
            }

            // This runs whether or not the try block succeeded, so Error and Success always
            // reflect the final state. Local metas with other names are still added, with Variable
            // left unassigned here.
            foreach (var localVariablesMeta in setVarAction.GetLocalVariables())
            {
                var localVariable = new ActionVariable(setVarAction, localVariablesMeta, "Local");

                switch (localVariablesMeta.LocalName)
                {
                    case "Error":
                        localVariable.Variable = setVarAction.ErrorMessage;
                        break;

                    case "Success":
                        localVariable.Variable = setVarAction.SuccessStatus;
                        break;
                }

                setVarAction.LocalVariables.Add(localVariable);
            }
        }

        /// <summary>
        /// Resolves the incoming data and converts it according to OutputType and the incoming
        /// FileType. The resulting bytes are published as the FileData local variable, and failures
        /// stay on the action as Success and Error.
        /// </summary>
        private async Task PreRunConverterAction(ConvertorAction convertorAction)
        {
            // Log it
            await LogDebug(convertorAction, ActionLogPoint.PostBreakpoint);

            byte[] resultBytes = null;
            ActionVariable incomingData = null;

            try
            {
                // Lookup by id comes first, with lookup by name as the fallback. If both return
                // null, the Image and PDF branches throw when reading FileType, and the catch
                // records that as the action's error.
                incomingData = GetAvailableSourceByID(convertorAction, convertorAction.VariableName);

                if (incomingData == null)
                {
                    incomingData = GetAvailableSourceByName<object>(convertorAction, convertorAction.VariableName);
                }

                // A missing PdfSettings is replaced by a default instance so the property reads
                // below do not hit null.
                var pdfSettings = convertorAction.PdfSettings ?? new Silver.Models.Template.ConvertorPdfSettings();

                // Header, footer and password are resolved through GetParameterValue. Any margin
                // that is not set is passed as -1.
                var pdfGeneratorSettings = new PdfGeneratorSettings
                {
                    EnableHyperLink = pdfSettings.EnableHyperLink,
                    EnableJavaScript = pdfSettings.EnableJavascript,
                    HtmlFooter = GetParameterValue(pdfSettings.HtmlFooter, convertorAction),
                    HtmlHeader = GetParameterValue(pdfSettings.HtmlHeader, convertorAction),
                    IsLandscape = pdfSettings.Oriantation == ConvertorOrientation.Landscape,
                    MarginBottom = (float)(pdfSettings.MarginBotton?.Value ?? -1),
                    MarginLeft = (float)(pdfSettings.MarginLeft?.Value ?? -1),
                    MarginTop = (float)(pdfSettings.MarginTop?.Value ?? -1),
                    MarginRight = (float)(pdfSettings.MarginRight?.Value ?? -1),
                    OfflineMode = pdfSettings.RenderOffline,
                    Password = GetParameterValue(pdfSettings.Password, convertorAction)
                };

                switch (convertorAction.OutputType)
                {
                    case ConvertorOutputType.Image:
                        // FileType is compared in lower case, so "PNG" matches "png". A type not
                        // listed leaves resultBytes null without marking the action as failed.
                        switch (incomingData.FileType.ToLower())
                        {
                            case "jpg":
                            case "png":
                            case "bmp":
                                // Width and Height are nullable values, cast to int, so fractional
                                // sizes are truncated.
                                resultBytes = imageCompressor.CompressImage(incomingData.Variable as byte[],
                                    (int)convertorAction.ImageSettings.Width.Value,
                                    (int)convertorAction.ImageSettings.Height.Value,
                                    convertorAction.ImageSettings.AspectRation,
                                    true,
                                    convertorAction.ImageSettings.Quality,
                                    convertorAction.ImageSettings.ImagePositioning
                                );
                                break;
                            case "pdf":
                                resultBytes = pdfGenerator.ConvertPdfToJpg(incomingData.Variable as byte[]);
                                break;
                            case "html":
                                // HTML becomes an image in two steps: render it to a PDF stream,
                                // then convert that PDF to JPG. This branch reads the variable
                                // only as byte[].
                                pdfGeneratorSettings.HtmlString = Encoding.UTF8.GetString(incomingData.Variable as byte[]);

                                var pdfStream = await this.pdfGenerator.HtmlStringToPdfAsync(pdfGeneratorSettings);
                                var pdfBytes = pdfStream.ToArray();
                                resultBytes = pdfGenerator.ConvertPdfToJpg(pdfBytes);
                                break;
                        }
                        break;
                    // Word output produces no bytes, so FileData is published as null.
                    case ConvertorOutputType.Word:
                        break;
                    case ConvertorOutputType.PDF:
                        switch (incomingData.FileType.ToLower())
                        {
                            case "jpg":
                            case "png":
                            case "bmp":
                                resultBytes = pdfGenerator.ConvertImageToPdf(incomingData.Variable as byte[], pdfGeneratorSettings);
                                break;
                            case "pdf":
                                // A PDF input is passed through unchanged, and
                                // pdfGeneratorSettings is not used in this branch.
                                resultBytes = incomingData.Variable as byte[];
                                break;
                            case "html":
                                // Unlike the image branch, this branch also accepts a non-byte
                                // value, using its ToString as the HTML.
                                pdfGeneratorSettings.HtmlString = incomingData.Variable is byte[] html ? Encoding.UTF8.GetString(html) : incomingData.Variable.ToString();
                                var pdfStream = await this.pdfGenerator.HtmlStringToPdfAsync(pdfGeneratorSettings);
                                resultBytes = pdfStream.ToArray();
                                break;
                        }
                        break;
                    case ConvertorOutputType.Zip:
                        // Builds a map from file name to bytes, with each name evaluated from the
                        // parameter's Name. Dictionary.Add throws on a duplicate name, which fails
                        // the whole action.
                        Dictionary<string, byte[]> files = new();

                        foreach (var item in convertorAction.ZipSettings.Files.Parameters)
                        {
                            var fileName = valueEvaluatorService.GetParameterValue(item.Name, convertorAction);

                            switch (item.ParameterType)
                            {
                                case SilverParameterType.IncomingVariables:
                                    // An incoming variable that is neither byte[] nor string is
                                    // skipped without error, so the archive simply lacks that
                                    // entry.
                                    var incomingFile = GetAvailableSourceByID(convertorAction, item.Value);

                                    if (incomingFile.Variable is byte[] fileBytes)
                                    {
                                        files.Add(fileName, fileBytes);
                                    }
                                    else if (incomingFile.Variable is string valueString)
                                    {
                                        files.Add(fileName, Encoding.UTF8.GetBytes(valueString));
                                    }
                                    break;
                                case SilverParameterType.FileText:
                                    // FileText stores the parameter's literal Value as UTF-8 text.
                                    files.Add(fileName, Encoding.UTF8.GetBytes(item.Value));
                                    break;
                                case SilverParameterType.DynamicVariable:
                                    // DynamicVariable evaluates the whole parameter to text before
                                    // encoding it.
                                    var fileText = valueEvaluatorService.GetParameterValue(item, convertorAction);
                                    
                                    files.Add(fileName, Encoding.UTF8.GetBytes(fileText));
                                    break;
                                default:
                                    break;
                            }
                        }

                        // With no collected files, no archive is built and FileData stays null,
                        // without marking the action as failed.
                        if (files.Count > 0) 
                        {
                            // The configured name is parsed case-insensitively against
                            // SharpCompress's ArchiveType, so "zip" maps to ArchiveType.Zip. An
                            // unknown name throws ArgumentException, which the catch records.
                            var archiveType = (ArchiveType)Enum.Parse(typeof(ArchiveType), convertorAction.ZipSettings.ArchiveType, true);

                            resultBytes = ZipHelper.Compress(files, CompressionType.Deflate, archiveType);
                        }

                        break;
                    
                    default:
                        // Nothing to convert to here
                        break;
                }
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception e)
            {
                convertorAction.SuccessStatus = false;
                convertorAction.ErrorMessage = e.Message;
            }

            // DataType reports the incoming FileType in lower case, or null when there was no
            // incoming data. Unrecognised local names are published as null.
            foreach (var localVariablesMeta in convertorAction.GetLocalVariables())
            {
                var localVariable = new ActionVariable(convertorAction, localVariablesMeta, "Local");

                switch (localVariablesMeta.LocalName)
                {
                    case "ActionName":
                        localVariable.Variable = convertorAction.Name;
                        break;
                    case "ActionDescription":
                        localVariable.Variable = convertorAction.Description;
                        break;
                    case "FileData":
                        localVariable.Variable = resultBytes;
                        break;
                    case "DataType":
                        localVariable.Variable = incomingData?.FileType?.ToLower();
                        break;
                    case "Success":
                        localVariable.Variable = convertorAction.SuccessStatus;
                        break;
                    case "Error":
                        localVariable.Variable = convertorAction.ErrorMessage;
                        break;
                    default:
                        localVariable.Variable = null;
                        break;
                }

                convertorAction.LocalVariables.Add(localVariable);
            }
        }

        /// <summary>
        /// Resolves the target directory, the data and the file name, then checks that the path
        /// stays inside the directory. It handles a clash with an existing file, writes the bytes
        /// and publishes the result as local variables. Finally it handles the post breakpoint and
        /// passes control on to the next action.
        /// </summary>
        private async Task RunSaveFileAction(SaveFileAction saveFileAction)
        {
            await LogDebug(saveFileAction, ActionLogPoint.PostBreakpoint);

            // These are declared outside the try block so the local variables can report whatever
            // was resolved before a failure. For example, if the data lookup throws, Path is
            // already filled while FileName is still empty.
            byte[] fileData = null;
            var fileName = "";
            var path = "";

            try
            {
                path = GetParameterValue(saveFileAction.Path, saveFileAction);

                // The directory must already exist; it is never created here.
                if (!Directory.Exists(path))
                {
                    throw new DirectoryNotFoundException($"Save directory does not exist: '{path}'.");
                }

                var sourceFileName = string.Empty;

                switch (saveFileAction.FileData.ParameterType)
                {
                    case SilverParameterType.IncomingVariables:
                        var fileDataSource = this.GetAvailableSourceByID(saveFileAction, saveFileAction.FileData.Value)
                            ?? this.GetAvailableSourceByName<object>(saveFileAction, saveFileAction.FileData.Value);

                        // Accepts either raw bytes or a name-to-bytes pair, which is the same
                        // shape this method publishes as "File". The pair's key becomes the
                        // default file name. A missing source falls through to default and throws.
                        switch (fileDataSource?.Variable)
                        {
                            case byte[] fileBytes:
                                fileData = fileBytes;
                                break;
                            case KeyValuePair<string, byte[]> file:
                                sourceFileName = file.Key;
                                fileData = file.Value;
                                break;
                            default:
                                throw new InvalidOperationException("FileData must reference a byte[] FileData value or a File value.");
                        }

                        break;
                    case SilverParameterType.DynamicVariable:
                        var fileText = this.GetParameterValue(saveFileAction.FileData, saveFileAction);
                        // Null text produces an empty file rather than an error.
                        fileData = Encoding.UTF8.GetBytes(fileText ?? string.Empty);
                        break;
                    default:
                        throw new InvalidOperationException("FileData must use IncomingVariables or DynamicVariable.");
                }

                // An explicit FileName takes precedence. The name carried by a File input is used
                // only when FileName resolves to blank.
                fileName = GetParameterValue(saveFileAction.FileName, saveFileAction);

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = sourceFileName;
                }

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    throw new InvalidOperationException("FileName is required when the input does not provide a file name.");
                }

                // Path.Combine returns fileName alone when it is rooted, and the name may contain
                // ".." segments. The containment check that follows is what keeps the target
                // inside path.
                var filePath = Path.Combine(path, fileName);

                if (!IsPathInsideDirectory(path, filePath))
                {
                    throw new InvalidOperationException($"File name '{fileName}' must refer to a location inside the save directory.");
                }

                // If the file exists, CanOverwrite is checked before CanIncrementIfExist. If
                // neither is set, the action fails without writing anything.
                if (File.Exists(filePath))
                {
                    if (saveFileAction.CanOverwrite)
                    {
                        // Existing file is replaced by File.WriteAllBytes.
                    }
                    else if (saveFileAction.CanIncrementIfExist)
                    {
                        filePath = GetIncrementedFilePath(filePath);
                        // fileName is updated so that the FileName and File locals report the name
                        // actually written.
                        fileName = Path.GetFileName(filePath);
                    }
                    else
                    {
                        throw new IOException($"File '{fileName}' already exists and neither overwrite nor increment-if-exists is enabled.");
                    }
                }

                // WriteAllBytes creates the file, or truncates and replaces an existing one, which
                // is how the overwrite case takes effect.
                File.WriteAllBytes(filePath, fileData);
            }
            catch (OutgoingAuthorizationProblemException)
            {
                throw;
            }
            catch (Exception e)
            {
                saveFileAction.SuccessStatus = false;
                saveFileAction.ErrorMessage = e.Message;
            }

            foreach (var localVariablesMeta in saveFileAction.GetLocalVariables())
            {
                var localVariable = new ActionVariable(saveFileAction, localVariablesMeta, "Local");

                switch (localVariablesMeta.LocalName)
                {
                    case "ActionName":
                        localVariable.Variable = saveFileAction.Name;
                        break;
                    case "ActionDescription":
                        localVariable.Variable = saveFileAction.Description;
                        break;
                    case "Success":
                        localVariable.Variable = saveFileAction.SuccessStatus;
                        break;
                    case "Error":
                        localVariable.Variable = saveFileAction.ErrorMessage;
                        break;
                    case "Path":
                        localVariable.Variable = path;
                        break;
                    case "FileName":
                        localVariable.Variable = fileName;
                        break;
                    case "FileData":
                        localVariable.Variable = fileData;
                        break;
                    case "File":
                        localVariable.Variable = new KeyValuePair<string, byte[]>(fileName, fileData);
                        break;
                    default:
                        localVariable.Variable = null;
                        break;
                }

                // Removing entries with the same LocalName before adding leaves exactly one entry
                // per local name. Repeated executions therefore replace values instead of piling
                // them up.
                saveFileAction.LocalVariables.RemoveAll(v => v.LocalName == localVariablesMeta.LocalName);
                saveFileAction.LocalVariables.Add(localVariable);
            }

            // The post breakpoint fires when this action requests it or when the previous
            // breakpoint result asked to continue to the next one. The new result is stored for
            // the actions that follow.
            if (saveFileAction.PostActionBreakpoint || BreakpointResult == BreakpointResult.ContinueToNextBreakpoint)
            {
                BreakpointResult = await HitBreakPoint(saveFileAction, BreakpointPosition.Post);
            }

            // Incoming variables are mapped before the next action, saveFileAction.Action, is run.
            // This happens even when the save failed.
            await MapIncomingVariables(saveFileAction);
            await RunAction(saveFileAction.Action);
        }

        /// <summary>
        /// Both paths are normalised to full paths, which resolves ".." segments. A trailing
        /// separator is appended so that "/data/out" does not match "/data/output/x". For example,
        /// "/data/out/../a.txt" becomes "/data/a.txt", which does not start with "/data/out/", so
        /// the result is false. The comparison is ordinal and therefore case-sensitive.
        /// </summary>
        private static bool IsPathInsideDirectory(string directory, string filePath)
        {
            var basePath = Path.GetFullPath(directory);
            if (!Path.EndsInDirectorySeparator(basePath))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tries "name (1).ext", then "name (2).ext" and so on, returning the first path that does
        /// not exist. Counting restarts at 1 on each call. Only the last extension is split off, so
        /// "a.tar.gz" becomes "a.tar (1).gz".
        /// </summary>
        private static string GetIncrementedFilePath(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
            var extension = Path.GetExtension(filePath);
            var increment = 1;
            string candidatePath;

            do
            {
                candidatePath = Path.Combine(directory, $"{fileNameWithoutExtension} ({increment}){extension}");
                increment++;
            }
            while (File.Exists(candidatePath));

            return candidatePath;
        }
    }
}
