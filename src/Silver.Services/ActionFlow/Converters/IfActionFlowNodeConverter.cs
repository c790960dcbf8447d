using System;
using System.Collections.Generic;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters
{
    public sealed class IfActionFlowNodeConverter : ActionFlowNodeConverter<IfAction>
    {
        /// <summary>
        /// SetBranch matches this name case-insensitively, but GetBranches always emits it in this
        /// lowercase form.
        /// </summary>
        public const string FalseBranchName = "false";

        public override ActionCompactNodeType NodeType => ActionCompactNodeType.If;

        protected override IfAction CompileAction(
            ActionCompactNodeSpecification specification,
            ActionFlowCompilationContext context)
        {
            // A node without an 'if' block fails here, and the error names the node.
            var configuration = specification.If
                ?? throw new ActionFlowCompilationException(
                    $"If action '{specification.Name}' requires an 'if' configuration.");
            // Both a null and an empty group list are rejected, so a compiled IfAction always has
            // at least one OrConstraint entry.
            if (configuration.Any == null || configuration.Any.Count == 0)
                throw new ActionFlowCompilationException(
                    $"If action '{specification.Name}' requires at least one condition group.");

            // Only the labels are copied here. SecondAction is assigned later through SetBranch.
            var action = new IfAction
            {
                FirstActionLabel = configuration.TrueLabel,
                SecondActionLabel = configuration.FalseLabel
            };
            // Error messages report 1-based positions, so groupIndex 0 appears as "group 1".
            for (var groupIndex = 0; groupIndex < configuration.Any.Count; groupIndex++)
            {
                var group = configuration.Any[groupIndex];
                // A null group and a group with a null or empty condition list fail the same way.
                if (group?.All == null || group.All.Count == 0)
                {
                    throw new ActionFlowCompilationException(
                        $"If action '{specification.Name}' condition group {groupIndex + 1} requires at least one condition.");
                }
                var constraints = new ConstraintsEditModel();
                for (var conditionIndex = 0; conditionIndex < group.All.Count; conditionIndex++)
                {
                    var condition = group.All[conditionIndex]
                        ?? throw new ActionFlowCompilationException(
                            $"If action '{specification.Name}' contains a null condition.");
                    // Left is always required. Right is required only when RequiresRightOperand
                    // says so for the operator.
                    if (condition.Left == null
                        || (ActionFlowConditionConversion.RequiresRightOperand(condition.Operator)
                            && condition.Right == null))
                    {
                        throw new ActionFlowCompilationException(
                            $"If action '{specification.Name}' condition {groupIndex + 1}.{conditionIndex + 1} requires left and right values.");
                    }
                    // The resolved name is written back onto the input condition object as well as
                    // used for PropertyName.
                    condition.Name = GetConditionName(condition, groupIndex, conditionIndex);
                    constraints.Constraint.Add(new ConstraintEditModel
                    {
                        PropertyName = condition.Name,
                        PropertyParameter = context.CompileParameter(condition.Left),
                        Operator = CompileOperator(condition.Operator),
                        PropertyValueParameter = condition.Right == null ? new SilverParameter() : context.CompileParameter(condition.Right),
                        DataType = CompileDataType(condition.DataType),
                        BasementDomain = condition.BasementDomain ?? string.Empty,
                        BasementDomainIdentifier = condition.BasementDomainIdentifier ?? string.Empty
                    });
                }
                action.OrConstraint.Add(constraints);
            }
            return action;
        }

        protected override void DecompileAction(
            IfAction action,
            ActionCompactNodeSpecification specification,
            ActionFlowDecompilationContext context)
        {
            if (action.ThirdAction != null)
                throw new ActionFlowCompilationException(
                    $"If action '{action.Name}' uses the unsupported third branch.");

            var configuration = new IfActionCompactConfiguration
            {
                TrueLabel = action.FirstActionLabel,
                FalseLabel = action.SecondActionLabel
            };

            foreach (var group in action.OrConstraint)
            {
                var compactGroup = new ActionCompactConditionGroupSpecification();
                foreach (var constraint in group.Constraint)
                {
                    compactGroup.All.Add(new ActionCompactConditionSpecification
                    {
                        Name = constraint.PropertyName,
                        Left = context.DecompileParameter(constraint.PropertyParameter, action),
                        Operator = DecompileOperator(constraint.Operator),
                        Right = ActionFlowConditionConversion.IsNullOperator(constraint.Operator)
                            ? null
                            : context.DecompileParameter(constraint.PropertyValueParameter, action),
                        DataType = DecompileDataType(constraint.DataType),
                        BasementDomain = EmptyToNull(constraint.BasementDomain),
                        BasementDomainIdentifier = EmptyToNull(constraint.BasementDomainIdentifier)
                    });
                }
                configuration.Any.Add(compactGroup);
            }
            specification.If = configuration;
        }

        public override string GetSourceKey(IAction action, ActionVariableMeta variable)
        {
            // Only an exact, case-sensitive LocalName of "IfResult" maps to "result". Everything
            // else uses the base mapping.
            if (string.Equals(variable.LocalName, "IfResult", StringComparison.Ordinal))
                return "result";
            return base.GetSourceKey(action, variable);
        }

        public override void SetBranch(IAction action, string branchName, IAction branch)
        {
            // A non-IfAction or any name other than "false" (in any letter case) goes to the base,
            // which throws.
            if (!(action is IfAction ifAction)
                || !string.Equals(branchName, FalseBranchName, StringComparison.OrdinalIgnoreCase))
            {
                base.SetBranch(action, branchName, branch);
                return;
            }

            // Only SecondAction is set here. No branch name reaches FirstAction through this
            // method.
            ifAction.SecondAction = branch;
        }

        public override IEnumerable<KeyValuePair<string, IAction>> GetBranches(IAction action)
        {
            // At most one pair is yielded, and none when SecondAction is null.
            if (action is IfAction ifAction && ifAction.SecondAction != null)
            {
                yield return new KeyValuePair<string, IAction>(FalseBranchName, ifAction.SecondAction);
            }
        }

        /// <summary>
        /// The name comes from the first non-blank of the condition Name, Left.Alias and Left.Name,
        /// trimmed. Otherwise it is generated: group index 1 with condition index 0 gives
        /// "Condition2_1".
        /// </summary>
        private static string GetConditionName(
            ActionCompactConditionSpecification condition,
            int groupIndex,
            int conditionIndex)
        {
            if (!string.IsNullOrWhiteSpace(condition.Name))
                return condition.Name.Trim();
            if (!string.IsNullOrWhiteSpace(condition.Left.Alias))
                return condition.Left.Alias.Trim();
            if (!string.IsNullOrWhiteSpace(condition.Left.Name))
                return condition.Left.Name.Trim();
            return $"Condition{groupIndex + 1}_{conditionIndex + 1}";
        }

        private static string CompileOperator(ActionCompactConditionOperator @operator)
        {
            return @operator switch
            {
                ActionCompactConditionOperator.EqualTo => "EQ",
                ActionCompactConditionOperator.NotEqualTo => "NE",
                ActionCompactConditionOperator.GreaterThan => "GT",
                ActionCompactConditionOperator.GreaterThanOrEqualTo => "GE",
                ActionCompactConditionOperator.LessThan => "LT",
                ActionCompactConditionOperator.LessThanOrEqualTo => "LE",
                ActionCompactConditionOperator.Contains => "Contains",
                ActionCompactConditionOperator.NotContains => "NotContains",
                ActionCompactConditionOperator.StartsWith => "StartsWith",
                ActionCompactConditionOperator.EndsWith => "EndsWith",
                ActionCompactConditionOperator.IsNull => "IsNull",
                ActionCompactConditionOperator.IsNotNull => "IsNotNull",
                _ => throw new ActionFlowCompilationException(
                    $"Condition operator '{@operator}' is not supported.")
            };
        }

        private static ActionCompactConditionOperator DecompileOperator(string @operator)
        {
            // The stored codes match case-sensitively, so "eq" is not accepted and throws.
            return @operator switch
            {
                "EQ" => ActionCompactConditionOperator.EqualTo,
                "NE" => ActionCompactConditionOperator.NotEqualTo,
                "GT" => ActionCompactConditionOperator.GreaterThan,
                "GE" => ActionCompactConditionOperator.GreaterThanOrEqualTo,
                "LT" => ActionCompactConditionOperator.LessThan,
                "LE" => ActionCompactConditionOperator.LessThanOrEqualTo,
                "Contains" => ActionCompactConditionOperator.Contains,
                "NotContains" => ActionCompactConditionOperator.NotContains,
                "StartsWith" => ActionCompactConditionOperator.StartsWith,
                "EndsWith" => ActionCompactConditionOperator.EndsWith,
                "IsNull" => ActionCompactConditionOperator.IsNull,
                "IsNotNull" => ActionCompactConditionOperator.IsNotNull,
                _ => throw new ActionFlowCompilationException(
                    $"Condition operator '{@operator}' is not supported.")
            };
        }

        private static string CompileDataType(ActionCompactConditionDataType dataType)
        {
            return dataType switch
            {
                ActionCompactConditionDataType.String => "string",
                ActionCompactConditionDataType.Int => "int",
                ActionCompactConditionDataType.Boolean => "boolean",
                ActionCompactConditionDataType.Float => "float",
                ActionCompactConditionDataType.DateTime => "datetime",
                ActionCompactConditionDataType.Date => "date",
                ActionCompactConditionDataType.Time => "time",
                ActionCompactConditionDataType.Guid => "guid",
                ActionCompactConditionDataType.OleDbImage => "oledbimage",
                _ => throw new ActionFlowCompilationException(
                    $"Condition data type '{dataType}' is not supported.")
            };
        }

        private static ActionCompactConditionDataType DecompileDataType(string dataType)
        {
            // The match is case-sensitive, so a stored "String" throws instead of mapping to
            // String.
            return dataType switch
            {
                "string" => ActionCompactConditionDataType.String,
                "int" => ActionCompactConditionDataType.Int,
                "boolean" => ActionCompactConditionDataType.Boolean,
                "float" => ActionCompactConditionDataType.Float,
                "datetime" => ActionCompactConditionDataType.DateTime,
                "date" => ActionCompactConditionDataType.Date,
                "time" => ActionCompactConditionDataType.Time,
                "guid" => ActionCompactConditionDataType.Guid,
                "oledbimage" => ActionCompactConditionDataType.OleDbImage,
                _ => throw new ActionFlowCompilationException(
                    $"Condition data type '{dataType}' is not supported.")
            };
        }

        private static string EmptyToNull(string value)
        {
            // Both null and "" become null. A whitespace-only value is kept as it is.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
