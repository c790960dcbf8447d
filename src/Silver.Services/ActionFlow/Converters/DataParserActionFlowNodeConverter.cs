using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters;

public sealed class DataParserActionFlowNodeConverter : ActionFlowNodeConverter<DataParserAction>
{
    public override ActionCompactNodeType NodeType => ActionCompactNodeType.DataParser;

    protected override DataParserAction CompileAction(ActionCompactNodeSpecification s, ActionFlowCompilationContext c)
    {
        DataParserActionCompactConfiguration cfg = s.DataParser ?? throw new ActionFlowCompilationException("dataParser configuration is required.");
        DataParserAction a = new DataParserAction { InputType = cfg.InputType, InputParameter = c.CompileParameter(cfg.Input), DataTableColumns = cfg.DataTableColumns, PostSetupBreakpoint = cfg.PostSetupBreakpoint, CancelOnError = cfg.CancelOnError };
        foreach (ParserParameterCompactSpecification p in cfg.Parameters)
        {
            SilverParameter sp = c.CompileParameter(p.Parameter);
            ParserParameter pp = new ParserParameter { Name = sp.Name, Value = sp.Value, ParameterType = sp.ParameterType, IntValue = sp.IntValue, DoubleValue = sp.DoubleValue, DateTimeValue = sp.DateTimeValue, JsonResultTypes = p.JsonResultType, XmlResultTypes = p.XmlResultType, RegexResultTypes = p.RegexResultType, FileCastType = p.FileCastType, DataTableResultTypes = p.DataTableResultType, DataTableDataRowResults = p.DataRowResult, DataTableOperationResults = p.Operation, CalculationColumn = p.CalculationColumn, IndexOf = p.Index };
            foreach (ActionCompactConditionGroupSpecification group in p.Any) pp.OrConstraint.Add(ActionFlowConditionConversion.CompileAll(group.All, c));
            a.ParseParameters.Add(pp);
        }
        return a;
    }

    protected override void DecompileAction(DataParserAction a, ActionCompactNodeSpecification s, ActionFlowDecompilationContext c)
    {
        DataParserActionCompactConfiguration cfg = new DataParserActionCompactConfiguration { InputType = a.InputType, Input = c.DecompileParameter(a.InputParameter, a), DataTableColumns = a.DataTableColumns ?? new System.Collections.Generic.List<string>(), PostSetupBreakpoint = a.PostSetupBreakpoint, CancelOnError = a.CancelOnError };
        foreach (ParserParameter p in a.ParseParameters)
        {
            SilverParameter sp = new SilverParameter { Name = ((SilverParameter)p).Name, Value = ((SilverParameter)p).Value, ParameterType = ((SilverParameter)p).ParameterType, IntValue = ((SilverParameter)p).IntValue, DoubleValue = ((SilverParameter)p).DoubleValue, DateTimeValue = ((SilverParameter)p).DateTimeValue };
            ParserParameterCompactSpecification spec = new ParserParameterCompactSpecification { Parameter = c.DecompileParameter(sp, a), JsonResultType = p.JsonResultTypes, XmlResultType = p.XmlResultTypes, RegexResultType = p.RegexResultTypes, FileCastType = p.FileCastType, DataTableResultType = p.DataTableResultTypes, DataRowResult = p.DataTableDataRowResults, Operation = p.DataTableOperationResults, CalculationColumn = p.CalculationColumn, Index = p.IndexOf };
            foreach (Models.EditModel.CopyAction.ConstraintsEditModel group in p.OrConstraint) spec.Any.Add(ActionFlowConditionConversion.DecompileAll(group, a, c));
            cfg.Parameters.Add(spec);
        }
        s.DataParser = cfg;
    }

    public override string GetSourceKey(IAction action, ActionVariableMeta variable) => variable.LocalName ?? base.GetSourceKey(action, variable);
}
