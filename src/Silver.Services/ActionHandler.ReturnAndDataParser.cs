/*
 * Runs return actions and prepares if-actions and data-parser actions inside ActionHandler.
 * RunReturnAction resolves each declared return parameter by its type. Text-like types take the
 * resolved parameter value, numbers go through the math service, and the rest are copied from an
 * available source variable. It then adds a "Count" companion for collection results, may stop at
 * a post-action breakpoint, and stores the action in returnAction. PreRunDataParserAction clears
 * old results, sends the action to one parser by input type, turns non-authorization errors into
 * an action failure, then sets ResultFoundStatus and builds local variables. The DataTable parser
 * filters rows per parameter; the type caster reinterprets the input bytes per parameter.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octokit;
using Silver.Core;
using Silver.Core.Helpers;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.SilverModels;
using Silver.Models.ViewModels;
using Silver.Security;
using Silver.Services.Authentication;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Silver.Services
{
    public partial class ActionHandler
    {
        /// <summary>
        /// DataTables are counted by rows, ICollection by Count, any other IEnumerable by
        /// enumerating it, and anything else, null included, gives 0. A string is IEnumerable, so
        /// "abc" counts as 3.
        /// </summary>
        private static int GetCollectionCount(object? value)
        {
            return value switch
            {
                DataTable dt => dt.Rows.Count,
                ICollection y => y.Count,
                IEnumerable x => x.Cast<object>().Count(),
                _ => 0
            };

        }

        /// <summary>
        /// Decides whether a parser result counts as found. Null, "", an empty byte array, a
        /// DataTable with no rows and an empty collection are false. Every other value is true,
        /// including 0, false and DBNull.Value, so a row count of 0 still counts.
        /// </summary>
        private static bool HasResultValue(object? value)
        {
            return value switch
            {
                null => false,
                string s => !string.IsNullOrEmpty(s),
                byte[] b => b.Length > 0,
                DataTable dt => dt.Rows.Count > 0,
                ICollection collection => collection.Count > 0,
                _ => true
            };
        }
        private async Task RunReturnAction(ReturnAction ra)
        {
            // The list is rebuilt on each run, so results never pile up across repeated runs of
            // the same action.
            ra.ReturnResults = new List<ActionVariable>();
            foreach (ActionVariableDynamicMeta rp in ra.ReturnParameters)
            {
                // A parameter whose Type is null, or whose type is listed in no case, matches
                // nothing and adds no result.
                switch (rp.Type)
                {
                    case ActionVariableTypes.Undefined or ActionVariableTypes.String or
                    ActionVariableTypes.Text or ActionVariableTypes.Object or
                    ActionVariableTypes.Json or
                    ActionVariableTypes.Xml or
                    ActionVariableTypes.Base64:
                        ra.ReturnResults.Add(new ActionVariable(ra, rp.Name, GetParameterValue(rp.Parameter, ra), rp.Type!.Value));
                        // Text-like types keep the resolved parameter string as it is, tagged with
                        // the declared type.
                        break;
                    case ActionVariableTypes.Number:
                        // The resolved parameter text is treated as an expression for the math
                        // service, and its ResultObject becomes the value.
                        string formula = GetParameterValue(rp.Parameter, ra);
                        SilverActionResult mathActionResult = this.mathService.CalculateExpression(formula);
                        if (mathActionResult.Result != ActionResults.Success)
                        {
                            string? error = mathActionResult.Errors.FirstOrDefault()?.Message;
                            // Any failed calculation stops the whole return action. The first
                            // error message is appended when one exists; a null message adds
                            // nothing to the text.
                            throw new InvalidOperationException("Return value '" + rp.Name + "' contains an invalid number expression. " + error);
                        }
                        ra.ReturnResults.Add(new ActionVariable(ra, rp.Name, mathActionResult.ResultObject, rp.Type!.Value));
                        break;
                    case ActionVariableTypes.Calculable:
                    case ActionVariableTypes.Boolean:
                    case ActionVariableTypes.DateTime:
                    case ActionVariableTypes.File:
                    case ActionVariableTypes.ImageFormat:
                    case ActionVariableTypes.Guid:
                    case ActionVariableTypes.DataRow:
                    case ActionVariableTypes.DataTable:
                    case ActionVariableTypes.Image:
                    case ActionVariableTypes.Action:
                    case ActionVariableTypes.Color:
                    case ActionVariableTypes.CopyParameters:
                    case ActionVariableTypes.Custom:
                    case ActionVariableTypes.Entity:
                        // The remaining types are not resolved as text. The variable is taken from
                        // the source found by the parameter's ID, and that source's ID and
                        // SourceActionID are kept so the result still points to its origin.
                        ActionVariable av = GetAvailableSourceByID(ra, rp.Parameter.Value);
                        ra.ReturnResults.Add(new ActionVariable(ra, rp.Name, av.Variable, rp.Type!.Value)
                        {
                            ID = av.ID,
                            SourceActionID = av.SourceActionID
                        });
                        break;
                }
            }

            // ToList takes a snapshot first, because adding to ReturnResults while enumerating it
            // directly would throw.
            var collectionResults = ra.ReturnResults
            .Where(result => new ActionVariableMeta { Type = result.Type }.IsVariableCollection())
            .ToList();

            foreach (var collectionResult in collectionResults)
            {
                // For example, a DataTable result "Rows" holding 4 rows adds "RowsCount" with
                // value 4, typed Number.
                ra.ReturnResults.Add(new ActionVariable(ra, collectionResult.Name + "Count", GetCollectionCount(collectionResult.Variable), ActionVariableTypes.Number));
            }

            // The breakpoint is hit when the action asks for one after it runs, or while a scoped
            // breakpoint is active; the value it returns becomes the BreakpointResult seen by
            // later actions.
            if (ra.PostActionBreakpoint || BreakpointResult == BreakpointResult.Scoped)
            {
                BreakpointResult = await HitBreakPoint(ra, BreakpointPosition.PostAction);
            }

            // Set last, after every result and the Count entries exist.
            this.returnAction = ra;
        }

        private async Task PreRunIfAction(IfAction ifAction)
        {
            await LogDebug(ifAction, ActionLogPoint.Initialized);
            // The constraints are evaluated before the locals are built, so the "IfResult" local
            // reads this run's value.
            ifAction.Result = EvaluateIfAction(ifAction, ifAction.OrConstraint);

            foreach (ActionVariableMeta localAVM in ifAction.GetLocalVariables())
            {
                // Local names other than the three listed get a null value but are still added.
                ActionVariable ifAv = new ActionVariable(ifAction, localAVM, "Local")
                {
                    Variable = localAVM.LocalName switch
                    {
                        "ActionName" => ifAction.Name,
                        "ActionDescription" => ifAction.Description,
                        "IfResult" => ifAction.Result,
                        _ => null
                    }
                };
                ifAction.LocalVariables.Add(ifAv);
            }
        }

        private async Task PreRunDataParserAction(DataParserAction dataParserAction)
        {
            await LogDebug(dataParserAction, ActionLogPoint.Initialized);

            // Clearing first means a parser that fails part-way, or never sets some parameter,
            // leaves no result from an earlier run to reach ResultFoundStatus or the locals.
            foreach (ParserParameter parameter in dataParserAction.ParseParameters)
            {
                parameter.Result = null;
            }



            try
            {
                // An input type with no case runs no parser; every result stays null, so
                // ResultFound ends up false.
                switch (dataParserAction.InputType)
                {
                    case DataParserInputTypes.Json:
                        await PreRunJsonParser(dataParserAction);
                        break;
                    case DataParserInputTypes.Xml:
                        await PreRunXmlParser(dataParserAction);
                        break;
                    case DataParserInputTypes.DataTable:
                        await PreRunDataTableParser(dataParserAction);
                        break;
                    case DataParserInputTypes.Regex:
                        await PreRunRegexParser(dataParserAction);
                        break;
                    case DataParserInputTypes.File:
                        await PreRunDataTypeCaster(dataParserAction);
                        break;
                }
            }
            catch (OutgoingAuthorizationProblemException)
            {
                // Authorization problems go to the caller unchanged, with their stack trace,
                // instead of being recorded as a parse failure.
                throw;
            }
            catch (Exception e)
            {
                // Every other exception, including those the parsers throw for bad input, becomes
                // an action failure with its message, and the locals below are still built.
                SetActionFailure(dataParserAction, e.Message);
            }

            // ResultFound needs SuccessStatus and at least one parameter whose result passes
            // HasResultValue. A DataTable count of 0 is found; a null result or an empty string is
            // not.
            dataParserAction.ResultFoundStatus = dataParserAction.SuccessStatus && dataParserAction.ParseParameters.Any(parameter => HasResultValue(parameter.Result));
            // LocalVariables
            foreach (ActionVariableMeta localVariablesMeta in dataParserAction.GetLocalVariables())
            {
                // Each requested local starts from its metadata and gets its value from the switch
                // below.
                ActionVariable prav = new ActionVariable(dataParserAction, localVariablesMeta, "Local");
                switch (localVariablesMeta.LocalName)
                {
                    case "ActionName":
                        prav.Variable = dataParserAction.Name;
                        break;
                    case "ActionDescription":
                        prav.Variable = dataParserAction.Description;
                        break;
                    case "Error":
                        prav.Variable = dataParserAction.ErrorMessage;
                        break;
                    case "Success":
                        prav.Variable = dataParserAction.SuccessStatus;
                        break;
                    case "ResultFound":
                        prav.Variable = dataParserAction.ResultFoundStatus;
                        break;

                    default:
                        // DataTable parsers name their locals by parameter Value and the other
                        // parsers by Name, so the lookup key follows the input type. A name that
                        // matches no parameter adds no local at all.
                        ParserParameter? parseParameter = dataParserAction.ParseParameters.FirstOrDefault(x => (dataParserAction.InputType == DataParserInputTypes.DataTable ? x.Value : x.Name) == localVariablesMeta.LocalName);
                        if (parseParameter is null) continue;

                        prav.Variable = parseParameter.Result;
                        dataParserAction.LocalVariables.Add(prav);
                        // continue skips the Add after the switch, so a matched parameter is added
                        // once.
                        continue;
                }
                dataParserAction.LocalVariables.Add(prav);

            }
        }

        private async Task PreRunDataTableParser(DataParserAction dataParserAction)
        {
            // DataTable
            ActionVariable dataTableAv = GetAvailableSourceByID(dataParserAction, dataParserAction.InputParameter.Value)!;
            // A missing source, or a variable that is not a DataTable, throws here, and
            // PreRunDataParserAction records it as an action failure.
            if (dataTableAv is null) throw new InvalidOperationException("The DataParser input DataTable was not available.");
            else
            {
                if (dataTableAv.Variable is not DataTable dataTable)
                {
                    throw new InvalidOperationException("The DataParser input is not a DataTable.");
                }

                DataTable filteredDataTable = dataTable.Clone();

                foreach (ParserParameter parseParam in dataParserAction.ParseParameters)
                {
                    // Clone copies only the schema, so each parameter starts from an empty table
                    // with the input's columns.
                    filteredDataTable = dataTable.Clone();
                    var parseParamType = ActionVariableTypes.Undefined;
                    // Each OR group holds AND constraints. The property name and value of each
                    // constraint are resolved as parameters and applied together as one filter. A
                    // group that yields null or no rows is dropped.
                    if (parseParam.OrConstraint != null && parseParam.OrConstraint.Count > 0)
                    {
                        List<DataTable> filteredDts = new List<DataTable>();
                        foreach (var orConstraint in parseParam.OrConstraint)
                        {
                            var searchFields = new List<SearchFieldModel>();
                            foreach (var andConstraint in orConstraint.Constraint)
                            {
                                searchFields.Add(new SearchFieldModel
                                {
                                    Operator = andConstraint.Operator,
                                    PropertyName = GetParameterValue(andConstraint.PropertyParameter, dataParserAction),
                                    Value = GetParameterValue(andConstraint.PropertyValueParameter, dataParserAction)
                                });
                            }

                            var filteredDt = dataTable.ApplyFilters(searchFields);
                            if (filteredDt != null && filteredDt.Rows.Count > 0)
                            {
                                filteredDts.Add(filteredDt);
                            }
                        }

                        // If no group matched, filteredDataTable stays the empty clone. In that
                        // case only a plain row count (0) can still be produced.
                        if (filteredDts.Count > 0)
                        {
                            foreach (var filteredDt in filteredDts)
                            {
                                filteredDataTable.Merge(filteredDt);
                            }

                            // Merge appends the rows of every group, so a row matched by two
                            // groups appears twice. For example, group A gives rows 1 and 2 and
                            // group B gives rows 2 and 3, so the merge holds 1,2,2,3.
                            // DataRowComparer compares by column values, which leaves 1,2,3.
                            var distinctRows = filteredDataTable.AsEnumerable()
                                .Distinct(DataRowComparer.Default)
                                .ToList();

                            // The distinct rows are copied with ImportRow into a fresh clone, so
                            // the merged table with its duplicates is not kept.
                            filteredDataTable = dataTable.Clone();
                            foreach (var row in distinctRows)
                            {
                                filteredDataTable.ImportRow(row);
                            }
                        }
                    }
                    else
                    {
                        // With no constraints the input table itself is used, not a copy. A
                        // DataRows result is then the very table the source holds.
                        filteredDataTable = dataTable;
                    }

                    // Only the row count is still produced when no rows are left
                    if (filteredDataTable.Rows.Count > 0 || (parseParam.DataTableResultTypes == ParserDataTableResultTypes.Operation && parseParam.DataTableOperationResults == ParserDataTableOperationResults.None))
                    {
                        // When no rows remain and the result is not a plain count, Result stays
                        // null and no local is added here.
                        switch (parseParam.DataTableResultTypes)
                        {
                            case ParserDataTableResultTypes.Operation:
                                // Only aggregations need the calculation column; a plain count
                                // works on any table.
                                if (parseParam.DataTableOperationResults != ParserDataTableOperationResults.None && !filteredDataTable.Columns.Contains(parseParam.CalculationColumn))
                                    throw new InvalidOperationException($"DataTable calculation column '{parseParam.CalculationColumn}' does not exist.");
                                parseParamType = ActionVariableTypes.Number;
                                switch (parseParam.DataTableOperationResults)
                                {
                                    case ParserDataTableOperationResults.None:
                                        // If DataTable rows count
                                        parseParam.Result = filteredDataTable.Rows.Count;
                                        break;
                                    case ParserDataTableOperationResults.Sum:
                                        // If sum
                                        parseParam.Result = filteredDataTable.Compute($"SUM({parseParam.CalculationColumn})", "");
                                        break;
                                    case ParserDataTableOperationResults.Max:
                                        // If max
                                        parseParam.Result = filteredDataTable.Compute($"MAX({parseParam.CalculationColumn})", "");
                                        break;
                                    case ParserDataTableOperationResults.Min:
                                        // If Min
                                        parseParam.Result = filteredDataTable.Compute($"MIN({parseParam.CalculationColumn})", "");
                                        break;
                                    case ParserDataTableOperationResults.Average:
                                        // If Average
                                        parseParam.Result = filteredDataTable.Compute($"AVG({parseParam.CalculationColumn})", "");
                                        break;
                                    case ParserDataTableOperationResults.Median:
                                        // If Median
                                        var values = filteredDataTable
                                               .AsEnumerable()
                                               .Where(r => r[parseParam.CalculationColumn] != DBNull.Value)
                                               .Select(r => Convert.ToDecimal(r[parseParam.CalculationColumn]))
                                               .OrderBy(x => x)
                                               .ToList();

                                        // With no usable values the median is 0. For 3,1,2 the
                                        // sorted list is 1,2,3, and index 3/2 = 1 gives 2. For
                                        // 1,2,3,4 the two middle values 2 and 3 average to 2.5.
                                        if (values.Count == 0)
                                        {
                                            parseParam.Result = 0;
                                        }
                                        else if (values.Count % 2 == 1)
                                        {
                                            parseParam.Result = values[values.Count / 2];
                                        }
                                        else
                                        {
                                            var mid1 = values[(values.Count / 2) - 1];
                                            var mid2 = values[(values.Count / 2)];
                                            parseParam.Result = (mid1 + mid2) / 2M;
                                        }
                                        break;
                                    case ParserDataTableOperationResults.Mode:
                                        // If Mode
                                        var mode = filteredDataTable
                                            .AsEnumerable()
                                            .Where(r => r[parseParam.CalculationColumn] != DBNull.Value)
                                            .Select(r => r[parseParam.CalculationColumn])
                                            .GroupBy(x => x)
                                            .OrderByDescending(g => g.Count())
                                            .FirstOrDefault();

                                        // If every cell is DBNull, there is no group and the
                                        // result is DBNull.Value.
                                        parseParam.Result = mode?.Key ?? (object)DBNull.Value;
                                        break;
                                }
                                break;
                            case ParserDataTableResultTypes.DataRow:
                                // If DataRow
                                parseParamType = ActionVariableTypes.DataRow;
                                // The outer check guarantees at least one row, so First and Last
                                // stay in range.
                                switch (parseParam.DataTableDataRowResults)
                                {
                                    case ParserDataTableDataRowResults.First:
                                        parseParam.Result = filteredDataTable.Rows[0];
                                        break;
                                    case ParserDataTableDataRowResults.Last:
                                        parseParam.Result = filteredDataTable.Rows[filteredDataTable.Rows.Count - 1];
                                        break;
                                    case ParserDataTableDataRowResults.Index:
                                        // Only the upper bound is checked. For example, index 2
                                        // needs at least three rows, or else the exception fails
                                        // the action.
                                        if (filteredDataTable.Rows.Count > parseParam.IndexOf)
                                        {
                                            parseParam.Result = filteredDataTable.Rows[parseParam.IndexOf];
                                        }
                                        else
                                        {
                                            throw new IndexOutOfRangeException($"DataTable row index {parseParam.IndexOf} is outside the available range.");
                                        }
                                        break;
                                }
                                break;
                            case ParserDataTableResultTypes.DataRows:
                                parseParamType = ActionVariableTypes.DataTable;
                                // The whole filtered table becomes the result, typed DataTable.
                                parseParam.Result = filteredDataTable;
                                break;
                        }

                        // The local is named by the parameter's Value, the same key
                        // PreRunDataParserAction uses for DataTable inputs. If the result type
                        // matched no case, the type stays Undefined.
                        dataParserAction.LocalVariables.Add(new ActionVariable(dataParserAction, parseParam.Value, parseParam.Result, parseParamType)
                        {
                            LocalName = parseParam.Value
                        });
                    }

                    // Logged once per parameter, whether or not a result was produced.
                    await LogDebug(dataParserAction, ActionLogPoint.ParseParameter);
                }
            }
        }

        private async Task PreRunDataTypeCaster(DataParserAction dataParserAction)
        {
            // ParseParameters should resolve into a LocalAction (ActionVariable)
            await LogDebug(dataParserAction, ActionLogPoint.Input);

            // A missing source throws, and the caller records it as an action failure.
            ActionVariable targetFile = GetAvailableSourceByID(dataParserAction, dataParserAction.InputParameter.Value)!;
            if (targetFile is null) throw new InvalidOperationException("The DataParser input file was not available.");

            byte[]? data = null;
            // Only a raw byte array, or a KeyValuePair whose value is a byte array, is accepted.
            // Any other variable, or a null byte value, throws below.
            switch (targetFile.Variable)
            {
                case byte[] bytes:
                    data = bytes;
                    break;
                case KeyValuePair<string, byte[]> file:
                    data = file.Value;
                    break;
            }

            if (data is null)
            {
                throw new InvalidOperationException("The DataParser input file does not contain byte data.");
            }

            foreach (ParserParameter parseParam in dataParserAction.ParseParameters)
            {
                object? variable = null;
                var varType = ActionVariableTypes.Undefined;
                // Text-like casts decode the bytes as UTF-8, and the type tag tells later actions
                // how to treat the string. Html is tagged Text and plain Text is tagged Undefined.
                // Base64 is decoded as UTF-8 text, not from base64.
                switch (parseParam.FileCastType)
                {
                    case ActionDataTypes.Text:
                        variable = Encoding.UTF8.GetString(data);
                        varType = ActionVariableTypes.Undefined;
                        break;
                    case ActionDataTypes.Json:
                        variable = Encoding.UTF8.GetString(data);
                        varType = ActionVariableTypes.Json;
                        break;
                    case ActionDataTypes.Xml:
                        variable = Encoding.UTF8.GetString(data);
                        varType = ActionVariableTypes.Xml;
                        break;
                    case ActionDataTypes.Html:
                        variable = Encoding.UTF8.GetString(data);
                        varType = ActionVariableTypes.Text;
                        break;
                    case ActionDataTypes.Base64:
                        variable = Encoding.UTF8.GetString(data);
                        varType = ActionVariableTypes.Base64;
                        break;
                    case ActionDataTypes.File:
                        variable = data;
                        varType = ActionVariableTypes.File;
                        break;
                    // The numeric casts do not convert anything; they keep the raw bytes, tagged
                    // File, just like the File cast.
                    case ActionDataTypes.Bit:
                    case ActionDataTypes.Int8:
                    case ActionDataTypes.Int16:
                    case ActionDataTypes.Int32:
                    case ActionDataTypes.Int64:
                    case ActionDataTypes.Byte:
                    case ActionDataTypes.Decimal:
                        variable = data;
                        varType = ActionVariableTypes.File;
                        break;
                }

                (parseParam as SilverParameter).Result = variable;
                // Each parameter gets a local named by its Name, matching the Name-based lookup
                // used for non-DataTable inputs. An unlisted cast type leaves a null value typed
                // Undefined.
                dataParserAction.LocalVariables.Add(new ActionVariable(dataParserAction, parseParam.Name, variable, varType)
                {
                    LocalName = parseParam.Name
                });

                // Logged once per parameter after its local has been added.
                await LogDebug(dataParserAction, ActionLogPoint.ParseParameter);
                variable = null;
            }
        }
    }
}
