/*
 * Checks and evaluates arithmetic expressions with the Jace calculation engine. Any exception
 * becomes an Error result carrying its message, rather than escaping. ValidateExpression only
 * tries the expression against dummy variable values, while CalculateExpression returns the
 * computed number.
 */
using Jace;
using Newtonsoft.Json;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Models.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Silver.Services
{
    public class MathService : IMathService
    {
        public SilverActionResult ValidateExpression(string expression, IAction action)
        {
            SilverActionResult result = new SilverActionResult();
            try
            {
                // The specific prefixes are removed first; removing bare $$ first would leave text
                // such as Cascaded: in front of names. Example: $$Parameter:width$$*2 becomes
                // width*2.
                string strippedExpression = expression.Replace("$$Cascaded:", "").Replace("$$Parameter:", "").Replace("$$Index:", "").Replace("$$", "");
                Dictionary<string, double> testValues = new Dictionary<string, double>();
                foreach (var variable in action.GetAllActionVariableMetas())
                {
                        // Every variable gets 1 as its test value. A repeated name makes Add
                        // throw, and the check reports Error.
                        testValues.Add(variable.Name, 1);
                }
                // Keys get the same stripping so they match the names left in the expression.
                var strippedTestValues = testValues.ToDictionary(kv => kv.Key.Replace("$$Cascaded:", "").Replace("$$Parameter:", "").Replace("$$Index:", "").Replace("$$", ""), kv => kv.Value);
                CalculationEngine engine = new CalculationEngine();
                engine.Calculate(strippedExpression, strippedTestValues);

                result.Result = SilverActionResult.SilverActionsResults.OK;
            }
            catch (Exception e)
            {
                result.Result = SilverActionResult.SilverActionsResults.Error;
                result.SetError(new Core.Error(e.Message));
                Console.WriteLine("Invalid expression: " + e.Message);
            }

            return result;
        }

        public SilverActionResult CalculateExpression(string expression)
        {
            SilverActionResult result = new SilverActionResult();
            try
            {
                CalculationEngine engine = new CalculationEngine();
                // No variables are passed, so any name in the expression makes Calculate throw.
                // The double result is stored in ResultObject.
                var res = engine.Calculate(expression);
                
                result.Result = SilverActionResult.SilverActionsResults.OK;
                result.ResultObject = res;
            }
            catch (Exception e)
            {
                result.Result = SilverActionResult.SilverActionsResults.Error;
                result.SetError(new Core.Error(e.Message));
                Console.WriteLine("Invalid expression: " + e.Message);
            }

            return result;
        }
        }
}
