/*
 * Resolves the placeholder and expression syntax used in configured parameters, templates and
 * conditions. It draws on the current solution, the logged-in user's security data, business
 * entities and action variables. Template text is expanded in two regex passes over $$...$$
 * tokens. The first pass resolves action, security, role, environment and secret variables; the
 * second resolves System: tokens such as dates, random values, identifiers and encryption, so a
 * System: token can take arguments produced by the first pass. A context is built lazily and
 * cached once a solution and a logged-in user exist; it is shared by the security lookups and by
 * Evaluate and EvaluateBoolean, which publish their errors through the Errors property.
 * EvaluateCondition converts two values to a named data type and compares them with a named
 * operator.
 */
using Microsoft.Extensions.Options;
using Silver.Application;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Extensions;
using Silver.Models.Actions;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.EditModel.Solution;
using Silver.Models.SilverModels;
using Silver.Security;
using System.Data;
using System.Data.OleDb;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.RegularExpressions;

namespace Silver.Services
{
    /// <summary>
    /// The only state beyond the injected services is the cached context and the Errors of the last
    /// Evaluate call, and every call on one instance shares both.
    /// </summary>
    public class ValueEvaluatorService : IValueEvaluatorService
    {
        /// <summary>
        /// Application-level variables read for $$AppEnv:...$$ tokens, as opposed to the solution's
        /// own environment variables read for $$Env:...$$ tokens.
        /// </summary>
        private readonly IOptions<SolutionVariables> appEnvironmentVariables;
        /// <summary>
        /// Source of the current solution, used for building the lazy context and for the Env: and
        /// Secret: lookups.
        /// </summary>
        private readonly ISolutionService solutionService;
        /// <summary>
        /// Supplies the logged-in user session, both for building the context and for the Roles:
        /// claims lookup.
        /// </summary>
        private readonly IUserService? _userService;

        /// <summary>
        /// Holds the errors of the most recent Evaluate call; Evaluate replaces the whole instance,
        /// and EvaluateBoolean may append one more error to it.
        /// </summary>
        public Errors Errors { get; set; } = new Errors();

        public ValueEvaluatorService(IOptions<SolutionVariables> appEnvironmentVariables, ISolutionService solutionService, IUserService? userService)
        {
            this.appEnvironmentVariables = appEnvironmentVariables;
            this.solutionService = solutionService;
            _userService = userService;
        }

        /// <summary>
        /// Cached result of the Context getter; it stays null until a current solution and a
        /// logged-in user both exist.
        /// </summary>
        private ValueEvaluatorContext? context;

        /// <summary>
        /// Built on first use and then reused for the life of this instance. If no solution is
        /// loaded or nobody is logged in, nothing is cached and null is returned, so the next
        /// access tries again; callers use ?. so security lookups then yield null.
        /// </summary>
        private ValueEvaluatorContext? Context
        {
            get
            {
                if (context == null)
                {
                    SilverSolution? currentSolution = solutionService.GetCurrentSolution();
                    if (currentSolution != null)
                    {
                        SilverUserSession? userSession = _userService.GetLoggedInUser();
                        if (userSession != null)
                        {
                            // Combines the application document, the current solution's name and a
                            // proxy of the user session; the resulting SecurityProperties feed the
                            // Security lookups below, and the whole context is handed to
                            // ValueEvaluator.
                            context = new ValueEvaluatorContext(SilverApplication.Instance.Configuration!.ApplicationDocument!, currentSolution.Configuration.Name, userSession.GetUserSessionProxy());
                        }
                    }
                }

                return context;
            }
        }

        /// <summary>
        /// Resolves parameters that need no entity or action. Static and Constant return their
        /// stored text, and Security looks up a property of the logged-in user's security data by
        /// mapping name. Any other type throws, so callers that hold an entity or action must use
        /// the other overloads.
        /// </summary>
        public string? GetParameterValue(SilverParameter parameter)
        {
            switch (parameter.ParameterType)
            {

                case SilverParameterType.Security:
                    // For Security parameters, Value holds the mapping property name; an unknown
                    // name or a missing context gives null.
                    var prop = Context?.SecurityProperties.FirstOrDefault(x => x.MappingPropertyName == parameter.Value);
                    // Binary security values such as images come back as Base64 text, so they fit
                    // into a string parameter.
                    if (prop?.Value is byte[] imageValue)
                    {
                        return Convert.ToBase64String(imageValue);
                    }
                    return prop?.Value?.ToString();
                case SilverParameterType.Static:
                case SilverParameterType.Constant:
                    return parameter.Value;
                default:
                    throw new InvalidOperationException($"parameter with type {parameter.ParameterType.ToString()} should not use this method. this is only for Constant and Securtity");
            }
        }

        /// <summary>
        /// Entity-aware dispatcher. Security and Constant reuse the overload above,
        /// BusinessEntityProperty reads a single property path, and template-like types are
        /// expanded as action templates. Types not listed, Static included, return the stored value
        /// unchanged.
        /// </summary>
        public string? GetParameterValue(SilverParameter parameter, IBusinessEntity be)
        {
            switch (parameter.ParameterType)
            {
                case SilverParameterType.Security:
                case SilverParameterType.Constant:
                    return GetParameterValue(parameter);
                case SilverParameterType.BusinessEntityProperty:
                    // Here Value is a property name such as "Total" or "Customer.LookupName",
                    // resolved on the given entity.
                    return GetParameterValue(parameter.Value, be);

                case SilverParameterType.String:
                case SilverParameterType.ParameterTemplate:
                case SilverParameterType.Url:
                    // A throwaway action exists only to carry the entity as a local variable named
                    // "Local:" plus the entity's configuration name. A template such as
                    // $$Local:Order.Properties.Total$$ can then reach the entity through the
                    // action-based expansion.
                    BaseAction evaluatorAction = new BaseAction();
                    evaluatorAction.LocalVariables.Add(new ActionVariable(evaluatorAction, "Local:" + be.Configuration.Name, be, ActionVariableTypes.Note));
                    return GetParameterValue(parameter, evaluatorAction);
                case SilverParameterType.ValueEvaluator:
                    throw new NotImplementedException();

                default:
                    return parameter.Value;

            }

        }

        /// <summary>
        /// Returns the display text of one entity property, or its lookup text when the name ends
        /// in ".LookupName". A null entity, or a name that matches no property mapping, gives null
        /// rather than throwing.
        /// </summary>
        public string? GetParameterValue(string propertyName, IBusinessEntity be)
        {

            bool lookupValue = propertyName.EndsWith(".LookupName");
            if (lookupValue)
            {
                // Example: "Customer.LookupName" becomes "Customer", and that property's
                // LookUpValue is returned instead of its ValueToString.
                propertyName = propertyName.Replace(".LookupName", "");
            }

            // The Any check ensures be.Property is only called with a name the entity actually
            // maps.
            if (be != null && be.Properties.Any(x => x.Mapping.PropertyName == propertyName))
            {

                var prop = be.Property(propertyName);
                if (lookupValue)
                {
                    return prop.LookUpValue.ToString();

                }
                else
                {
                    // Byte arrays are returned as Base64, the same encoding used for binary values
                    // elsewhere in this class.
                    if (prop.Value is byte[] imageValue)
                    {
                        return Convert.ToBase64String(imageValue);
                    }

                    return prop.ValueToString;
                }
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// A null parameter, null value or null action gives an empty string, so callers can
        /// concatenate without null checks; otherwise the stored value is expanded as a template.
        /// </summary>
        public string GetParameterValue(SilverParameter parameter, IAction action)
        {
            if (parameter == null || parameter.Value == null || action == null)
            {
                return "";
            }
            else
            {
                return GetParameterValue(parameter.Value, action);
            }
        }



        /// <summary>
        /// Unresolved tokens are left verbatim. Two regex passes run in order: the first replaces
        /// every non-System token, and the second evaluates $$System...$$ tokens on that result.
        /// Text substituted in the first pass can therefore supply System arguments:
        /// $$System:Lower[$$Local:Code$$]$$ first becomes $$System:Lower[ABC]$$ and then "abc".
        /// </summary>
        public string GetParameterValue(string value, IAction action)
        {
            // Replace dynamic parameters inside template.
            var result = Regex.Replace(value, @"\$\$(?!System)(.*?)\$\$", match =>
            {
                // Group 1 is the text between the delimiters. The pattern is lazy, so "$$A$$ and
                // $$B$$" gives two matches, A and B, and the (?!System) lookahead leaves System
                // tokens for the second pass.
                var variableName = match.Groups[1].Value;
                // Stays null when no prefix below matches; a null variable means the token is kept
                // as written, unless .Count was requested.
                ActionVariable variable = null;

                // A trailing ".Count" asks for the number of items in the variable instead of its
                // value. The suffix is removed before the name lookup, so "Local:Rows.Count" looks
                // up "Local:Rows".
                bool count = variableName.EndsWith(".Count");
                if (count)
                {
                    variableName = variableName.Substring(0, variableName.Length - ".Count".Length);
                }

                // Each prefix below selects one variable source, and no prefix is the start of
                // another, so at most one block assigns variable. A dot means a business-entity
                // path handled by ParseFromBusinessEntity; without one, the whole token is matched
                // against variable names.
                if (variableName.StartsWith("Local"))
                {
                    if (variableName.Contains("."))
                    {
                        variable = ParseFromBusinessEntity(action.LocalVariables, variableName);
                    }
                    else
                    {
                        variable = action.LocalVariables.FirstOrDefault(x => x.Name == variableName);
                    }
                }

                if (variableName.StartsWith("Index"))
                {
                    if (variableName.Contains("."))
                    {
                        if (variableName.EndsWith("FileFullName"))
                        {
                        }
                        else
                        {
                            // Example: "Index1.Properties.Name" looks up the variable named
                            // "Index1" and returns the Name property text of the entity it holds.
                            variable = ParseFromBusinessEntity(action.IncomingIndexVariables, variableName);
                        }
                    }
                    else
                    {
                        variable = action.IncomingIndexVariables.FirstOrDefault(x => x.Name == variableName);
                    }
                }

                if (variableName.StartsWith("Parameter"))
                {
                    if (variableName.Contains("."))
                    {
                        variable = ParseFromBusinessEntity(action.IncomingVariable, variableName);
                    }
                    else
                    {
                        variable = action.IncomingVariable.FirstOrDefault(x => x.Name == variableName);
                    }
                }

                if (variableName.StartsWith("Cascaded"))
                {
                    if (variableName.Contains("."))
                    {
                        variable = ParseFromBusinessEntity(action.IncomingCascadedVariables, variableName);
                    }
                    else
                    {
                        variable = action.IncomingCascadedVariables.FirstOrDefault(x => x.Name == variableName);
                    }
                }

                if (variableName.StartsWith("Security:"))
                {
                    // UserControllerID is not a mapped property name. It picks the first security
                    // property flagged as primary key whose base entity is not "SilverUser".
                    if (variableName == "Security:UserControllerID")
                    {
                        var pkProp = Context?.SecurityProperties.FirstOrDefault(x =>
                            x.PrimaryKey && x.BaseMappingBaseEntityName != "SilverUser");
                        // A variable is created even when the property is missing, so the token
                        // becomes an empty string rather than staying in the text.
                        variable = new ActionVariable()
                        {
                            Name = variableName,
                            Variable = pkProp?.Value?.ToString()
                        };
                    }
                    else
                    {
                        // Any other Security: token is looked up by mapping property name, so
                        // "Security:Email" matches MappingPropertyName "Email".
                        var prop = Context?.SecurityProperties.FirstOrDefault(x => x.MappingPropertyName == variableName.Replace("Security:", ""));
                        variable = new ActionVariable()
                        {
                            Name = variableName,
                            Variable = prop?.Value?.ToString()
                        };
                    }
                }
                
                // "Roles:RoleGroupName" — returns a pipe-separated list of role names for the logged-in user per role group
                //Example: Use it for pass workflow where user role should be target preview workflow status.
                if (variableName.StartsWith("Roles:"))
                {
                    var roleGroupName = variableName.Replace("Roles:", "");

                    var userSession = _userService.GetLoggedInUser();
                    
                    // Only claims of the standard role claim type whose ValueType equals the group
                    // name are counted. For example, claims Editor and Reviewer in that group give
                    // "Editor|Reviewer".
                    var roles = userSession?.UserClaims.Where(x =>
                        x.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role"
                        && x.ValueType == roleGroupName
                    )
                        .Select(x => x.Value)
                        .ToList();
                    
                    // Without a logged-in user, roles is null and the token becomes an empty
                    // string; a Roles: token is never left unresolved.
                    variable = new ActionVariable()
                    {
                        Name = variableName,
                        Variable = string.Join("|", roles ?? new List<string>()),
                        Type = ActionVariableTypes.String
                    };
                }

                if (variableName.StartsWith("Env:"))
                {
                    var envVariableName = variableName.Replace("Env:", "");
                    // Env: reads the current solution's environment variables by exact name; an
                    // unknown name leaves variable null and the token unchanged.
                    var solution = solutionService.GetCurrentSolution();
                    var foundVariable =
                        solution.Configuration.EnvironmentVariables.Variables.FirstOrDefault(x =>
                            x.Name == envVariableName);
                    if (foundVariable != null)
                    {
                        variable = new ActionVariable()
                        {
                            Name = variableName,
                            Variable = foundVariable.Value
                        };
                    }
                }

                if (variableName.StartsWith("AppEnv:"))
                {
                    // AppEnv: reads the application-level variables from options instead of the
                    // solution; an unknown name likewise keeps the token.
                    var envVariableName = variableName.Replace("AppEnv:", "");
                    var foundVariable =
                        appEnvironmentVariables.Value.Variables.FirstOrDefault(x =>
                            x.Name == envVariableName);
                    if (foundVariable != null)
                    {
                        variable = new ActionVariable()
                        {
                            Name = variableName,
                            Variable = foundVariable.Value
                        };
                    }
                }

                if (variableName.StartsWith("Secret:"))
                {
                    var secretName = variableName.Replace("Secret:", "");
                    // Secret: reads the current solution's environment secrets by exact name, and
                    // the found value is inserted into the result as text.
                    var solution = solutionService.GetCurrentSolution();
                    var foundVariable =
                        solution.Configuration.EnvironmentSecrets.Variables
                            .FirstOrDefault(x => x.Name == secretName);
                    if (foundVariable != null)
                    {
                        variable = new ActionVariable()
                        {
                            Name = variableName,
                            Variable = foundVariable.Value
                        };
                    }
                }

                // With .Count the result is always a number. A missing variable, or a value of any
                // type not listed below, gives "0".
                int itemCount = 0;
                if(count)
                {
                    switch (variable?.Variable)
                    {
                        case Dictionary<string, byte[]> pairs: 
                            itemCount = pairs.Count; 
                            break;
                        case SilverBusinessEntityList list: 
                            itemCount = list.Count; 
                            break;
                        // For a DataTable, the row count is used.
                        case DataTable table: 
                            itemCount = table.Rows.Count; 
                            break;
                        case Newtonsoft.Json.Linq.JArray jarray: 
                            itemCount = jarray.Count; 
                            break;
                        case List<string> list: 
                            itemCount = list.Count; 
                            break;
                        case string[] array: 
                            itemCount = array.Length; 
                            break;
                    }
                    return itemCount.ToString();
                }

                // This check comes after .Count, so counting a missing variable gives 0 while a
                // plain missing variable keeps its original $$...$$ text.
                if (variable == null)
                {
                    return match.Value;
                }
                
                // A variable found by name but holding null gives an empty string here, unlike an
                // unfound one, which keeps its token.
                return variable?.Variable switch
                {
                    byte[] bytes => Convert.ToBase64String(bytes),
                    // When a dynamic parameter has been linked to an image of type byte[], 
                    // it means the parameter is KeyValuePair<string, byte[]> 
                    // It does not matter that the variable does not use an encoding for the string.
                    KeyValuePair<string, byte[]> pair => Convert.ToBase64String(pair.Value),
                    // All other value that are not image
                    _ => variable?.Variable?.ToString() ?? ""
                };


            });

            // Second pass: System tokens are always replaced, including any that arrived inside
            // values substituted in the first pass. Unknown System names become explanatory text
            // rather than staying as tokens.
            return Regex.Replace(result, @"\$\$(System.*?)\$\$", match =>
            {
                var variableName = match.Groups[1].Value;
                var systemParameterValue = GetSystemParameterValue(variableName);

                var variable = new ActionVariable
                {
                    Name = variableName,
                    Variable = systemParameterValue
                };
                return variable?.Variable?.ToString() ?? "";
            });
        }

        /// <summary>
        /// Resolves a <c>$$System:*$$</c> placeholder to its runtime value. Supported variables:
        /// <list type="bullet">
        ///   <item><description>Time/date: <c>DateTimeNow[, fmt]</c>, <c>DateTimeUtcNow[, fmt]</c>, <c>UnixTimeStamp</c>,
        ///   <c>UnixUtcTimeStamp</c>, <c>DayOfWeek</c>, <c>DayOfWeekName</c>, <c>WeekOfYear</c>,
        ///   <c>DayOfYear</c>, <c>Month</c>, <c>Year</c>, <c>Hour</c>, <c>Minute</c>, <c>Second</c>,
        ///   <c>TickCount</c>, <c>EnvironmentName</c>.</description></item>
        ///   <item><description>Math/format: <c>FormatNumber[value, fmt]</c> (current culture aware).</description></item>
        ///   <item><description>Encoding/case: <c>Encrypt[value, key]</c>, <c>Decrypt[token, key]</c>, <c>Lower[value]</c>.</description></item>
        ///   <item><description>Identifiers: <c>NewGuid</c>, <c>NewUlid</c>, <c>SecureToken[length]</c>.</description></item>
        ///   <item><description>Random: <c>RandomInt[max|min,max]</c>, <c>RandomDouble</c>,
        ///   <c>RandomString[length]</c>, <c>GeneratePasswordSimple[length]</c>,
        ///   <c>GeneratePasswordMedium[length]</c>, <c>GeneratePasswordHard[length]</c>,
        ///   <c>GeneratePasswordImpossible[length]</c>.</description></item>
        ///   <item><description>Default: returns the variable name with a "not implemented yet!" suffix.</description></item>
        /// </list>
        /// </summary>
        private static string GetSystemParameterValue(string variableName)
        {
            string systemParameterValue;

            // Exact names are tested before the bracketed forms. "System:DateTimeNow" uses the
            // current culture's default format, while "System:DateTimeNow[HH:mm]" passes "HH:mm"
            // to ToString.
            if (variableName == "System:DateTimeNow")
            {
                systemParameterValue = DateTime.Now.ToString();
            }
            else if (variableName.StartsWith("System:DateTimeNow") && variableName.Contains("[") && variableName.Contains("]"))
            {
                var startIndex = variableName.IndexOf('[');
                var endIndex = variableName.IndexOf(']');

                // The format is the text between the first '[' and the first ']', so a format
                // cannot itself contain ']'.
                var dateTimeFormat = variableName.Substring(startIndex + 1, endIndex - startIndex - 1);
                systemParameterValue = DateTime.Now.ToString(dateTimeFormat);
            }
            else if (variableName == "System:UnixTimeStamp")
            {
                // Both Unix variants give whole seconds since the Unix epoch; DateTimeOffset.Now
                // and UtcNow denote the same instant, so they yield the same number.
                systemParameterValue = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            }
            else if (variableName == "System:UnixUtcTimeStamp")
            {
                systemParameterValue = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            }
            else if (variableName == "System:DateTimeUtcNow")
            {
                systemParameterValue = DateTime.UtcNow.ToString();
            }
            else if (variableName.StartsWith("System:DateTimeUtcNow") && variableName.Contains("[") && variableName.Contains("]"))
            {
                var startIndex = variableName.IndexOf('[');
                var endIndex = variableName.IndexOf(']');

                var dateTimeFormat = variableName.Substring(startIndex + 1, endIndex - startIndex - 1);
                systemParameterValue = DateTime.UtcNow.ToString(dateTimeFormat);
            }
            else if (variableName.StartsWith("System:FormatNumber") && variableName.Contains("[") && variableName.Contains("]"))
            {
                var startIndex = variableName.IndexOf('[');
                var endIndex = variableName.IndexOf(']');

                var argsString = variableName.Substring(startIndex + 1, endIndex - startIndex - 1);
                // The last comma separates number and format, so the number may itself contain a
                // decimal comma: "1234,5,N2" gives number "1234,5" and format "N2".
                var lastComma = argsString.LastIndexOf(',');
                // A comma at position 0 or at the very end would leave one part empty, so the raw
                // argument text is returned instead.
                if (lastComma > 0 && lastComma < argsString.Length - 1)
                {
                    var number = argsString.Substring(0, lastComma);
                    var format = argsString.Substring(lastComma + 1);
                    // Accept numbers written either comma-decimal (e.g. "1234,5" in en-NL) or dot-decimal ("1234.5").
                    var parsed = double.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var n)
                                 || double.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n)
                                 || double.TryParse(number.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n);
                    // Tracing "1234,5,N2" under an invariant current culture: the first two parses
                    // fail because NumberStyles.Float allows no group separator, the third parses
                    // 1234.5, and the output is "1,234.50". An unparseable number returns the raw
                    // argument text.
                    systemParameterValue = parsed ? n.ToString(format, System.Globalization.CultureInfo.CurrentCulture) : argsString;
                }
                else
                {
                    systemParameterValue = argsString;
                }
            }
            else if (variableName.StartsWith("System:Encrypt[") && variableName.EndsWith("]"))
            {
                // The value may contain commas but the key may not, because the split uses the
                // last comma: "System:Encrypt[a,b,k]" encrypts "a,b" with key "k".
                if (TryGetTwoSystemArguments(variableName, out var valueToEncrypt, out var encryptionKey))
                {
                    var encryptor = new Silver.Security.Encryptor(encryptionKey);
                    systemParameterValue = encryptor.Encrypt(valueToEncrypt);
                }
                else
                {
                    // Bad arguments produce this message as the substituted text, not an
                    // exception; the Decrypt branch below behaves the same way.
                    systemParameterValue = "System:Encrypt requires [value,key].";
                }
            }
            else if (variableName.StartsWith("System:Decrypt[") && variableName.EndsWith("]"))
            {
                if (TryGetTwoSystemArguments(variableName, out var valueToDecrypt, out var decryptionKey))
                {
                    var decryptor = new Silver.Security.Decryptor(decryptionKey);
                    systemParameterValue = decryptor.Decrypt(valueToDecrypt);
                }
                else
                {
                    systemParameterValue = "System:Decrypt requires [value,key].";
                }
            }
            else if (variableName.StartsWith("System:Lower[") && variableName.EndsWith("]"))
            {
                // Takes everything between "System:Lower[" and the final character, so
                // "System:Lower[ABC]" gives "abc" under the current culture's casing rules.
                var valueToLower = variableName.Substring("System:Lower[".Length, variableName.Length - "System:Lower[".Length - 1);
                systemParameterValue = valueToLower.ToLower(System.Globalization.CultureInfo.CurrentCulture);
            }
            else if (variableName == "System:TickCount")
            {
                // Environment.TickCount counts milliseconds since system start in a 32-bit int, so
                // it wraps and can be negative.
                systemParameterValue = System.Environment.TickCount.ToString();
            }
            else if (variableName == "System:NewGuid")
            {
                systemParameterValue = System.Guid.NewGuid().ToString();
            }
            else if (variableName == "System:NewUlid")
            {
                systemParameterValue = GenerateUlid();
            }
            else if (variableName.StartsWith("System:SecureToken"))
            {
                // The default is 32 random bytes. With padding removed this gives a 43-character
                // token: 44 Base64 characters minus one '='.
                var length = 32;
                if (variableName.Contains("[") && variableName.Contains("]"))
                {
                    var startIndex = variableName.IndexOf('[');
                    var endIndex = variableName.IndexOf(']');
                    var lengthString = variableName.Substring(startIndex + 1, endIndex - startIndex - 1);
                    // Unlike the other branches this returns directly; the effect is the same,
                    // since the message is substituted into the text.
                    if (!int.TryParse(lengthString, out length) || length < 1 || length > 1024)
                    {
                        return "System:SecureToken length must be between 1 and 1024 bytes.";
                    }
                }

                var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(length);
                // '+' and '/' are swapped for '-' and '_', and padding is dropped, so the token
                // can be used in URLs and file names without escaping.
                systemParameterValue = Convert.ToBase64String(bytes)
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');
            }
            else if (variableName == "System:EnvironmentName")
            {
                // Falls back to "Production" when the ASP.NET Core environment variable is not
                // set.
                systemParameterValue = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";
            }
            else if (variableName == "System:DayOfWeek")
            {
                // As a number, the day runs from 0 for Sunday to 6 for Saturday. The Name variant
                // below gives the enum name, such as "Monday", regardless of culture.
                systemParameterValue = ((int)DateTime.Today.DayOfWeek).ToString();
            }
            else if (variableName == "System:DayOfWeekName")
            {
                systemParameterValue = DateTime.Today.DayOfWeek.ToString();
            }
            else if (variableName == "System:WeekOfYear")
            {
                // Week numbering follows the current culture's calendar, week rule and first day
                // of week, so the same date can give different numbers under different cultures.
                systemParameterValue = System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(
                    DateTime.Today,
                    System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.CalendarWeekRule,
                    System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek).ToString();
            }
            else if (variableName == "System:DayOfYear")
            {
                systemParameterValue = DateTime.Today.DayOfYear.ToString();
            }
            else if (variableName == "System:Month")
            {
                systemParameterValue = DateTime.Today.Month.ToString();
            }
            else if (variableName == "System:Year")
            {
                systemParameterValue = DateTime.Today.Year.ToString();
            }
            else if (variableName == "System:Hour")
            {
                // Hour, Minute and Second use local time, like DateTimeNow.
                systemParameterValue = DateTime.Now.Hour.ToString();
            }
            else if (variableName == "System:Minute")
            {
                systemParameterValue = DateTime.Now.Minute.ToString();
            }
            else if (variableName == "System:Second")
            {
                systemParameterValue = DateTime.Now.Second.ToString();
            }
            else if (variableName.StartsWith("System:RandomInt"))
            {
                // Without brackets, or with arguments that fail to parse, the result is 0 to 9.
                // One argument N gives 0 to N-1, and two arguments give min up to max-1; the pair
                // is ignored unless min < max, so "[5,3]" keeps the 0-9 value.
                var value = Random.Shared.Next(0, 10);
                if (variableName.Contains("[") && variableName.Contains("]"))
                {
                    var startIndex = variableName.IndexOf('[');
                    var endIndex = variableName.IndexOf(']');
                    var args = variableName.Substring(startIndex + 1, endIndex - startIndex - 1);
                    var split = args.Split(",");
                    if (split.Length == 1 && int.TryParse(split[0], out var max))
                    {
                        value = Random.Shared.Next(max);
                    }
                    else if (split.Length == 2 && int.TryParse(split[0], out var min) && int.TryParse(split[1], out max) && min < max)
                    {
                        value = Random.Shared.Next(min, max);
                    }
                }

                systemParameterValue = value.ToString();
            }
            else if (variableName == "System:RandomDouble")
            {
                // Gives a value in [0, 1), formatted with the current culture's decimal separator.
                systemParameterValue = Random.Shared.NextDouble().ToString();
            }
            else if (variableName.StartsWith("System:RandomString"))
            {
                // Each generator has its own default length: 10 here, and 12, 12, 16 and 20 for
                // the password tiers. Each accepts [length] between 1 and 1024, and the tiers
                // differ only in their alphabet.
                systemParameterValue = TryGetSystemLength(variableName, 10, out var length)
                    ? GenerateRandomText(length, "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ")
                    : "System:RandomString length must be between 1 and 1024.";
            }
            else if (variableName.StartsWith("System:GeneratePasswordSimple"))
            {
                systemParameterValue = TryGetSystemLength(variableName, 12, out var length)
                    ? GenerateRandomText(length, "abcdefghijklmnopqrstuvwxyz")
                    : "System:GeneratePasswordSimple length must be between 1 and 1024.";
            }
            else if (variableName.StartsWith("System:GeneratePasswordMedium"))
            {
                systemParameterValue = TryGetSystemLength(variableName, 12, out var length)
                    ? GenerateRandomText(length, "abcdefghijklmnopqrstuvwxyz0123456789")
                    : "System:GeneratePasswordMedium length must be between 1 and 1024.";
            }
            else if (variableName.StartsWith("System:GeneratePasswordHard"))
            {
                systemParameterValue = TryGetSystemLength(variableName, 16, out var length)
                    ? GenerateRandomText(length, "abcdefghijklmnopqrstuvwxyz0123456789!@#%&*+-_=?.")
                    : "System:GeneratePasswordHard length must be between 1 and 1024.";
            }
            else if (variableName.StartsWith("System:GeneratePasswordImpossible"))
            {
                systemParameterValue = TryGetSystemLength(variableName, 20, out var length)
                    ? GenerateRandomText(length, "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#%&*+-_=?.")
                    : "System:GeneratePasswordImpossible length must be between 1 and 1024.";
            }
            else
            {
                // Unknown System names are not left as tokens; they produce this text in the
                // output.
                systemParameterValue = variableName + " is not implemented yet!";
            }

            return systemParameterValue;
        }

        /// <summary>
        /// Splits a <c>name[first,last]</c> argument string into its two halves, taking the *last* comma as
        /// the separator. Returns false when the brackets or the comma are missing or the
        /// second argument is empty.
        /// </summary>
        private static bool TryGetTwoSystemArguments(string variableName, out string firstArgument, out string secondArgument)
        {
            firstArgument = string.Empty;
            secondArgument = string.Empty;

            var startIndex = variableName.IndexOf('[');
            // The last ']' closes the argument list, so everything up to it belongs to the
            // arguments.
            var endIndex = variableName.LastIndexOf(']');
            if (startIndex < 0 || endIndex <= startIndex)
            {
                return false;
            }

            var arguments = variableName.Substring(startIndex + 1, endIndex - startIndex - 1);
            var separatorIndex = arguments.LastIndexOf(',');
            if (separatorIndex < 0)
            {
                return false;
            }

            firstArgument = arguments.Substring(0, separatorIndex);
            secondArgument = arguments.Substring(separatorIndex + 1);
            // An empty first argument is allowed: "[,k]" gives an empty value with key "k", while
            // "[v,]" fails.
            return secondArgument.Length > 0;
        }

        /// <summary>
        /// Reads the optional <c>name[length]</c> suffix of a System:RandomString / GeneratePassword*
        /// expression. Returns false when the length is not a number between 1 and 1024.
        /// </summary>
        private static bool TryGetSystemLength(string variableName, int defaultLength, out int length)
        {
            length = defaultLength;
            var startIndex = variableName.IndexOf('[');
            if (startIndex < 0)
            {
                // Without '[' the default length is used and the call succeeds.
                return true;
            }

            var endIndex = variableName.LastIndexOf(']');
            if (endIndex <= startIndex)
            {
                return false;
            }

            var lengthString = variableName.Substring(startIndex + 1, endIndex - startIndex - 1);
            // Example: "System:GeneratePasswordHard[24]" gives 24. "[0]", "[2000]" or "[abc]"
            // fail, and the caller then substitutes its error message.
            return int.TryParse(lengthString, out length) && length >= 1 && length <= 1024;
        }

        /// <summary>
        /// Builds a random string of the requested length by sampling the supplied alphabet with a
        /// cryptographically strong generator. Used for both plain random strings and password tiers.
        /// </summary>
        private static string GenerateRandomText(int length, string characters)
        {
            var chars = new char[length];
            for (var index = 0; index < chars.Length; index++)
            {
                // RandomNumberGenerator.GetInt32 returns an index uniformly in [0,
                // characters.Length), so each character of the alphabet is equally likely at every
                // position.
                chars[index] = characters[System.Security.Cryptography.RandomNumberGenerator.GetInt32(characters.Length)];
            }

            return new string(chars);
        }

        /// <summary>
        /// Builds a 26-character ULID: a 48-bit Unix millisecond timestamp in big-endian order,
        /// followed by 80 random bits, written in Crockford Base32. Identifiers therefore sort by
        /// creation time to millisecond precision.
        /// </summary>
        private static string GenerateUlid()
        {
            const string encoding = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
            var bytes = new byte[16];
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            bytes[0] = (byte)(timestamp >> 40);
            bytes[1] = (byte)(timestamp >> 32);
            bytes[2] = (byte)(timestamp >> 24);
            bytes[3] = (byte)(timestamp >> 16);
            bytes[4] = (byte)(timestamp >> 8);
            bytes[5] = (byte)timestamp;
            // Bytes 6 to 15 hold the 80 random bits.
            System.Security.Cryptography.RandomNumberGenerator.Fill(bytes.AsSpan(6));

            var chars = new char[26];
            // The 16 bytes are read as one unsigned big-endian 128-bit number. 26 groups of 5 bits
            // cover 130 bits, so the first character encodes only the top 3 bits and is always 0
            // to 7.
            var value = new System.Numerics.BigInteger(bytes, isUnsigned: true, isBigEndian: true);
            for (var index = chars.Length - 1; index >= 0; index--)
            {
                // Characters are filled from the end: each step takes the lowest 5 bits as an
                // index into the alphabet and then shifts them out.
                chars[index] = encoding[(int)(value & 31)];
                value >>= 5;
            }

            return new string(chars);
        }

        /// <summary>
        /// Replaces $$key$$ tokens with values from a plain dictionary; no action, security,
        /// environment or System lookups happen here. Null content gives "", a null or empty
        /// dictionary returns content unchanged, and tokens whose key is missing stay as written.
        /// </summary>
        public string? GetParameterValue(string content, Dictionary<string, string> values)
        {
            if (content == null)
            {
                return "";
            }

            if (values == null || values.Count == 0)
            {
                return content;
            }

            string pattern = @"\$\$(.*?)\$\$";
            // Matches are taken from the original content before any replacement, so a substituted
            // value containing $$...$$ is not expanded again.
            MatchCollection matches = Regex.Matches(content, pattern);

            foreach (Match match in matches)
            {
                var exchangeValue = match.Groups[1].Value;
                if (values.ContainsKey(exchangeValue))
                {
                    var value = values[exchangeValue];
                    // String.Replace swaps every occurrence of the token at once, so later matches
                    // of a repeated token find nothing left to replace.
                    content = content.Replace("$$" + exchangeValue + "$$", value);
                }
            }

            return content;
        }

        /// <summary>
        /// Splits a token at its first dot into a variable name and a path, finds the variable by
        /// that name, and evaluates the path on its business entity. "Local:Order.Properties.Total"
        /// looks up "Local:Order" and evaluates "&lt;entity
        /// name&gt;.Properties.Total.ValueToString", yielding the Total property's ValueToString.
        /// Returns null when no variable has that name.
        /// </summary>
        private static ActionVariable? ParseFromBusinessEntity(List<ActionVariable> variables, string variableName)
        {
            var firstDot = variableName.IndexOf('.');
            var businessEntitySource = variableName.Substring(0, firstDot);
            var businessEntityProperty = variableName.Substring(firstDot + 1);

            var variable = variables.FirstOrDefault(x => x.Name == businessEntitySource);
            if (variable != null)
            {
                IBusinessEntity businessEntity = variable.Variable as IBusinessEntity;
                // A found variable always yields a non-null ActionVariable, even when the path
                // resolves to null, so the caller replaces the token with an empty string instead
                // of keeping it.
                return new ActionVariable()
                {
                    Variable = ParseBusinessEntityVariable(businessEntity,
                        businessEntity.Configuration.Name + "." + businessEntityProperty + ".ValueToString")
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the ValueEvaluator checks in order: basement call, constant, security property,
        /// business-entity property. It stops at the first that succeeds; if none does, the
        /// evaluator's Evaluated flag decides. The evaluator's errors replace Errors in both
        /// outcomes, and null is returned when nothing was evaluated.
        /// </summary>
        public object? Evaluate(string value)
        {
            Errors = new Errors();
            ValueEvaluator evaluator = new ValueEvaluator(Context);
            if (evaluator.EvaluateBasementCall(value, "", "")
                || evaluator.EvaluateConstant(value)
                || evaluator.EvaluateSecurityProperty(value)
                || evaluator.EvaluateBusinessEntityProperty(value)
                || evaluator.Evaluated)
            {
                Errors = evaluator.Errors;
                return evaluator.Value;
            }
            else
            {
                Errors = evaluator.Errors;
                return null;
            }
        }

        /// <summary>
        /// A literal "true" or "false", in any letter case as bool.TryParse accepts, skips
        /// evaluation. Otherwise the value is evaluated and must produce a bool. Anything else,
        /// null included, records an error and returns false, so only Errors tells a false result
        /// from a failure.
        /// </summary>
        public bool EvaluateBoolean(string value)
        {
            if (bool.TryParse(value, out bool parsedValue))
            {
                return parsedValue;
            }

            var evaluatedValue = Evaluate(value);
            if (evaluatedValue is bool booleanValue)
            {
                return booleanValue;
            }
            else
            {
                // This error is added after Evaluate has replaced Errors, so it appears alongside
                // the evaluator's own errors.
                Errors.Add(new Error() { Message = "Given basementCall " + value + " does not result to a valid boolean." });
                return false;
            }
        }

        /// <summary>
        /// Replaces $$PropertyName$$ and $$PropertyName.LookupName$$ tokens with the entity's
        /// property text or lookup text; tokens naming no property stay unchanged. Null or empty
        /// input gives "".
        /// </summary>
        public string ParseBusinessEntityProperties(string stringValue, IBusinessEntity be)
        {
            if (stringValue == null || stringValue == "")
            {
                return "";
            }

            GetParameterValue(new SilverParameter() { ParameterType = SilverParameterType.ParameterTemplate, Value = stringValue }, be);

            return Regex.Replace(stringValue, @"\$\$(.*?)\$\$", match =>
            {
                // Every '$' is removed, not just the delimiters, so "$$Total$$" yields the
                // property name "Total".
                var columnName = match.Value.Replace("$", "");
                bool lookupValue = columnName.EndsWith(".LookupName");
                if (lookupValue)
                {
                    columnName = columnName.Replace(".LookupName", "");
                }

                // Unlike the string-based GetParameterValue, this path does not convert byte-array
                // values to Base64; ValueToString is used as is.
                if (be.Properties.Any(x => x.Mapping.PropertyName == columnName))
                {
                    var prop = be.Property(columnName);
                    if (lookupValue)
                    {
                        return prop.LookUpValue.ToString();
                    }
                    else
                    {
                        return prop.ValueToString;
                    }
                }
                else
                {
                    return match.Value;
                }
            });
        }


        /// <summary>
        /// Example of a condition:
        /// {"PropertyValue":"Paprika","ParamValue":"H","DataType":"string","Operator":"StartsWith"}
        /// </summary>
        /// <param name="constraint"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public bool EvaluateCondition(ConstraintEditModel constraint)
        {
            // Passes the four constraint fields straight to the general overload; for the example
            // above, "Paprika" does not start with "H", so the result is false.
            return EvaluateCondition(constraint.PropertyValue, constraint.ParamValue, constraint.DataType, constraint.Operator);
        }

        /// <summary>
        /// Evaluate condition.
        /// </summary>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <param name="dataType">int, boolean, float, datetime, date, time, guid, oledbimage or string</param>
        /// <param name="_operator"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public bool EvaluateCondition(object value1, object value2, string dataType, string _operator)
        {
            // Both values are converted with the same dataType before comparing. Under "int", the
            // strings "10" and "9" compare as numbers, so GT is true.
            try
            {
                // Converteer de waarden op basis van de dataType
                dynamic convertedValue1 = ConvertToType(value1, dataType);
                dynamic convertedValue2 = ConvertToType(value2, dataType);

                switch (_operator)
                {

                    case "EQ":
                        // EQ and NE use Equals on the converted values, so they compare like-typed
                        // values produced by ConvertToType.
                        return (bool)convertedValue1.Equals(convertedValue2);
                    case "NE":
                        return (bool)!convertedValue1.Equals(convertedValue2);
                    case "GT":
                        // GT, GE, LT and LE are resolved at run time through dynamic. For types
                        // without these operators, such as strings or booleans, the runtime binder
                        // throws, and the catch below turns that into an
                        // InvalidOperationException.
                        return (bool)(convertedValue1 > convertedValue2);
                    case "GE":
                        return (bool)(convertedValue1 >= convertedValue2);
                    case "LT":
                        return (bool)(convertedValue1 < convertedValue2);
                    case "LE":
                        return (bool)(convertedValue1 <= convertedValue2);
                    case "Contains":
                        // The four text operators need both converted values to be strings, which
                        // the default data type produces. Contains is ordinal and case-sensitive,
                        // while StartsWith and EndsWith use the current culture's comparison.
                        if (convertedValue1 is string str1 && convertedValue2 is string str2)
                            return str1.Contains(str2);
                        else
                            throw new InvalidOperationException("Contains is only valid for strings.");

                    case "NotContains":
                        if (convertedValue1 is string ostr1 && convertedValue2 is string ostr2)
                            return !ostr1.Contains(ostr2);
                        else
                            throw new InvalidOperationException("Contains is only valid for strings.");

                    case "StartsWith":
                        if (convertedValue1 is string sstr1 && convertedValue2 is string sstr2)
                            return sstr1.StartsWith(sstr2);
                        else
                            throw new InvalidOperationException("StartsWith is only valid for strings.");

                    case "EndsWith":
                        if (convertedValue1 is string estr1 && convertedValue2 is string estr2)
                            return estr1.EndsWith(estr2);
                        else
                            throw new InvalidOperationException("EndsWith is only valid for strings.");

                    default:
                        throw new InvalidOperationException($"Operator '{_operator}' is not supported.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including an unknown operator or a conversion error, surfaces as
                // InvalidOperationException. It carries only the original message, prefixed with
                // this text.
                throw new InvalidOperationException("Error performing operation: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves a dotted path rooted at the entity's configuration name. The bare name returns
        /// the entity itself, .PrimaryKey returns the key's text, .Attributes returns the entity's
        /// names, and .Properties.X[.Part] returns a property's value or metadata. Any path it does
        /// not recognise returns null.
        /// </summary>
        public static object ParseBusinessEntityVariable(IBusinessEntity be, string parseString)
        {
            // A null path is treated like the bare entity name and returns the entity object
            // itself.
            if (parseString == null || parseString == be.Configuration.Name)
            {
                return be;
            }

            if (parseString.StartsWith(be.Configuration.Name + ".PrimaryKey"))
            {
                return be.KeyProperty.ValueToString;
            }

            // Als het om een BusinessEntity attribute gaat
            if (parseString.StartsWith(be.Configuration.Name + ".Attributes"))
            {
                // UiName must be tested before Name because "UiName" also ends with "Name".
                if (parseString.EndsWith("UiName"))
                {
                    return be.Configuration.UiName;
                }
                else if (parseString.EndsWith("Name"))
                {
                    return be.Configuration.Name;
                }
                else if (parseString.EndsWith("PrimaryKey"))
                {
                    return be.KeyProperty.ValueToString;
                }
            }

            if (parseString.StartsWith(be.Configuration.Name + ".Properties"))
            {
                var propertyPath = parseString.Replace(be.Configuration.Name + ".Properties.", "");

                // A single segment such as "Total" returns the raw Value, without the Base64
                // conversion that the Value part below applies.
                if (!propertyPath.Contains("."))
                {
                    return be.Property(propertyPath).Value;
                }
                else
                {
                    // Only the first two segments matter: "Total.Label.Extra" reads the label
                    // text, and an unknown second segment falls through to null.
                    var pathParts = propertyPath.Split('.');
                    var propertyName = pathParts[0];
                    var prop = be.Property(propertyName);

                    if (prop != null)
                    {
                        switch (pathParts[1])
                        {
                            case "Name":
                                return prop.Name;
                            case "Label":
                                return prop.Mapping.Label.LabelText;
                            case "HeaderText":
                                return prop.Mapping.Label.HeaderText;
                            case "PropertyIcon":
                                return prop.Mapping.Label.Icon;
                            case "ValueToString":
                                return prop.ValueToString;
                            case "LookupValue":
                                return prop.LookUpValue;
                            case "UiValue":
                                return prop.UIValue;
                            case "Value":
                            // Value and Base64 behave the same: byte arrays become Base64 text,
                            // and other values are returned as stored.
                            case "Base64":
                                var value = prop.Value;
                                if (value is byte[] base64ImageValue)
                                {
                                    return Convert.ToBase64String(base64ImageValue);
                                }
                                else
                                {
                                    return prop.Value;
                                }
                            case "RelativeDateTime":
                                var relativeValue = prop.Value;
                                // Only DateTime values get the relative form from ToRelativeTime;
                                // other values come back unchanged.
                                if (relativeValue is DateTime dateTimeValue)
                                {
                                    return dateTimeValue.ToRelativeTime();

                                }
                                else
                                {
                                    return prop.Value;
                                }

                            case "NavigationUrl":
                                return prop.Mapping.Label.NavigationUrl;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Maps a value to the CLR type named by dataType, so EvaluateCondition can compare like
        /// with like. "string" and any unknown type fall through to Convert.ToString. Any
        /// conversion failure is rethrown as InvalidCastException naming the data type.
        /// </summary>
        private object ConvertToType(object value, string dataType)
        {
            try
            {
                switch (dataType)
                {
                    case "int":
                        // Convert.ToInt32 rounds doubles to even but rejects numeric strings with
                        // decimals: the double 2.5 becomes 2, while the string "2.5" throws.
                        return Convert.ToInt32(value);
                    case "boolean":
                        {
                            // Only "true" and "1", in any letter case and with surrounding spaces
                            // trimmed, count as true. "yes", "0" or any other text gives false
                            // rather than an error.
                            var lower = value.ToString().ToLower().Trim();
                            if (lower == "true" || lower == "1")
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    case "float":
                        return Convert.ToDouble(value);
                    case "datetime":
                        return DateTime.Parse(value.ToString());
                    case "date":
                        // The date type drops the time of day, so two values on the same day
                        // compare equal under EQ.
                        return DateTime.Parse(value.ToString()).Date;
                    case "time":
                        return TimeSpan.Parse(value.ToString());
                    case "guid":
                        return Guid.Parse(value.ToString());
                    case "oledbimage":
                        // Byte arrays are passed through unchanged; anything else is rejected
                        // before the comparison.
                        if (!(value is byte[])) throw new InvalidCastException("Value must be a byte array for oledbimage.");
                        return value;
                    default:
                        return Convert.ToString(value);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidCastException("Error converting to type '" + dataType + "': " + ex.Message);
            }
        }
    }
}
