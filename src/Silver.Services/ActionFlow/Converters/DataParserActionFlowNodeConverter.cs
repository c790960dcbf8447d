using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters;

public sealed class DataParserActionFlowNodeConverter : ActionFlowNodeConverter<DataParserAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.DataParser;

    protected override DataParserAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
    {
        // An absent dataParser block is rejected; the node name is not included in the error
        // message.
        DataParserActionCompactConfiguration configuration = specification.DataParser ?? throw new ActionFlowCompilationException("dataParser configuration is required.");
        DataParserAction action = new DataParserAction { InputType = configuration.InputType, InputParameter = context.CompileParameter(configuration.Input), DataTableColumns = configuration.DataTableColumns, PostSetupBreakpoint = configuration.PostSetupBreakpoint, CancelOnError = configuration.CancelOnError };
        foreach (ParserParameterCompactSpecification parameter in configuration.Parameters)
        {
            // The context handles variable references, and only the name, value, type and typed
            // value fields of the result are kept in the ParserParameter.
            SilverParameter silverParameter = context.CompileParameter(parameter.Parameter);
            ParserParameter parserParameter = new ParserParameter { Name = silverParameter.Name, Value = silverParameter.Value, ParameterType = silverParameter.ParameterType, IntValue = silverParameter.IntValue, DoubleValue = silverParameter.DoubleValue, DateTimeValue = silverParameter.DateTimeValue, JsonResultTypes = parameter.JsonResultType, XmlResultTypes = parameter.XmlResultType, RegexResultTypes = parameter.RegexResultType, FileCastType = parameter.FileCastType, DataTableResultTypes = parameter.DataTableResultType, DataTableDataRowResults = parameter.DataRowResult, DataTableOperationResults = parameter.Operation, CalculationColumn = parameter.CalculationColumn, IndexOf = parameter.Index };
            // Each group is compiled on its own by ActionFlowConditionConversion.CompileAll. An
            // invalid condition in any group aborts compilation of the whole node.
            foreach (ActionCompactConditionGroupSpecification group in parameter.Any) parserParameter.OrConstraint.Add(ActionFlowConditionConversion.CompileAll(group.All, context));
            action.ParseParameters.Add(parserParameter);
        }
        return action;
    }

    protected override void DecompileAction(DataParserAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context)
    {
        DataParserActionCompactConfiguration configuration = new DataParserActionCompactConfiguration { InputType = action.InputType, Input = context.DecompileParameter(action.InputParameter, action), DataTableColumns = action.DataTableColumns ?? new System.Collections.Generic.List<string>(), PostSetupBreakpoint = action.PostSetupBreakpoint, CancelOnError = action.CancelOnError };
        foreach (ParserParameter parameter in action.ParseParameters)
        {
            SilverParameter silverParameter = new SilverParameter { Name = parameter.Name, Value = parameter.Value, ParameterType = parameter.ParameterType, IntValue = parameter.IntValue, DoubleValue = parameter.DoubleValue, DateTimeValue = parameter.DateTimeValue };
            ParserParameterCompactSpecification compactParameter = new ParserParameterCompactSpecification { Parameter = context.DecompileParameter(silverParameter, action), JsonResultType = parameter.JsonResultTypes, XmlResultType = parameter.XmlResultTypes, RegexResultType = parameter.RegexResultTypes, FileCastType = parameter.FileCastType, DataTableResultType = parameter.DataTableResultTypes, DataRowResult = parameter.DataTableDataRowResults, Operation = parameter.DataTableOperationResults, CalculationColumn = parameter.CalculationColumn, Index = parameter.IndexOf };
            // Each stored OR group becomes one Any entry holding its conditions in All, which
            // reverses the grouping built at compile time.
            foreach (Models.EditModel.CopyAction.ConstraintsEditModel group in parameter.OrConstraint) compactParameter.Any.Add(ActionFlowConditionConversion.DecompileAll(group, action, context));
            configuration.Parameters.Add(compactParameter);
        }
        specification.DataParser = configuration;
    }

    /// <summary>
    /// A variable's LocalName is used directly as its source key. The base key is used only when
    /// LocalName is null.
    /// </summary>
    public override string GetSourceKey(IAction action, ActionVariableMeta variable) => variable.LocalName ?? base.GetSourceKey(action, variable);
}
