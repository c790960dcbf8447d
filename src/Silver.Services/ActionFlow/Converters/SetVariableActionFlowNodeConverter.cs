using System;
using System.Collections.Generic;
using System.Linq;
using Silver.Models.Actions;
using Silver.Models.Actions.Compact;
using Silver.Models.SilverModels;

namespace Silver.Services.ActionFlow.Converters
{
    public sealed class SetVariableActionFlowNodeConverter : ActionFlowNodeConverter<SetVariableAction>
    {
        public override ActionCompactNodeType NodeType => ActionCompactNodeType.SetVariable;

        protected override SetVariableAction CompileAction(ActionCompactNodeSpecification specification, ActionFlowCompilationContext context)
        {
            var configuration = specification.SetVariable ?? throw new ActionFlowCompilationException($"SetVariable action '{specification.Name}' requires a 'setVariable' configuration.");
            // Names are compared ordinally, which is case-sensitive. Blank names are skipped here
            // and rejected later in CompileItem. Example: items A, B, A form a group A with count
            // 2, so compilation fails.
            var duplicate = configuration.Items.Where(item => !string.IsNullOrWhiteSpace(item.Name)).GroupBy(item => item.Name, StringComparer.Ordinal).FirstOrDefault(group => group.Count() > 1);
            if (duplicate != null) throw new ActionFlowCompilationException($"SetVariable action '{specification.Name}' contains duplicate item '{duplicate.Key}'.");

            var action = new SetVariableAction { CancelOnError = configuration.CancelOnError };
            // Items are compiled in declaration order, so the first invalid item stops
            // compilation.
            foreach (var item in configuration.Items)
                action.Items.Add(CompileItem(item, context));
            return action;
        }

        protected override void DecompileAction(SetVariableAction action, ActionCompactNodeSpecification specification, ActionFlowDecompilationContext context)
        {
            var configuration = new SetVariableActionCompactConfiguration { CancelOnError = action.CancelOnError };
            foreach (var item in action.Items)
                configuration.Items.Add(DecompileItem(item, action, context));
            specification.SetVariable = configuration;
        }

        public override string? GetSourceKey(IAction action, ActionVariableMeta variable)
        {
            if (action is SetVariableAction typed)
            {
                // An item matches when its SetVariableID equals either the variable's Source or
                // its LocalName, and the first match wins. The key is that item's input name, or
                // null if the item has no input. A variable with no matching item falls through to
                // the base lookup.
                var item = typed.Items.FirstOrDefault(candidate => candidate.SetVariableID == variable.Source || candidate.SetVariableID == variable.LocalName);
                if (item != null) return item.Input?.Name;
            }
            return base.GetSourceKey(action, variable);
        }

        private static ISetVariableItem CompileItem(SetVariableItemCompactSpecification specification, ActionFlowCompilationContext context)
        {
            // Type is checked before the name, so an item missing both reports the missing type.
            if (specification.Type == ActionCompactSetVariableType.Unknown) throw new ActionFlowCompilationException($"SetVariable item '{specification.Name}' requires a type.");
            if (string.IsNullOrWhiteSpace(specification.Name)) throw new ActionFlowCompilationException("SetVariable item name is required.");

            var input = context.CompileParameter(specification.Input);
            input.Name ??= specification.Name;
            var targetAlias = string.IsNullOrWhiteSpace(specification.TargetAlias) ? null : context.ResolveAlias(specification.TargetAlias);
            // Boolean items are always built as constants, and a missing BooleanValue becomes
            // false. They take no operations, because the switch below has no boolean case and
            // ignores any that are listed.
            BaseSetVariable item = specification.Type switch
            {
                ActionCompactSetVariableType.Text => new SetTextVariableItem(),
                ActionCompactSetVariableType.Number => new SetNumberVaribaleItem(),
                ActionCompactSetVariableType.DateTime => new SetDateTimeVariableItem { InputType = specification.DateTimeInputType },
                ActionCompactSetVariableType.Boolean => new SetBooleanVariableItem { InputType = BooleanInputType.Constant, ConstValue = specification.BooleanValue ?? false },
                _ => throw new ActionFlowCompilationException($"SetVariable type '{specification.Type}' is not supported.")
            };

            switch (item)
            {
            case SetTextVariableItem textItem:
                foreach (var operation in specification.Operations)
                {
                    // Operation names are parsed case-insensitively against the enum member names.
                    // Each argument is compiled through the context in order.
                    if (!Enum.TryParse(operation.Operation, true, out SetTextVariableOperationsTypes operatorType)) throw new ActionFlowCompilationException($"Unknown text operation '{operation.Operation}'.");
                    textItem.Operators.Add(new SetTextVariableOperator { OperatorType = operatorType, AdditionalInputs = operation.Arguments.Select(context.CompileParameter).ToList() });
                }
                break;
            case SetNumberVaribaleItem numberItem:
                foreach (var operation in specification.Operations)
                {
                    if (!Enum.TryParse(operation.Operation, true, out SetNumberVariableOperationsTypes operatorType)) throw new ActionFlowCompilationException($"Unknown number operation '{operation.Operation}'.");
                    numberItem.Operators.Add(new SetNumberVariableOperator { OperatorType = operatorType, AdditionalInputs = operation.Arguments.Select(context.CompileParameter).ToList() });
                }
                break;
            case SetDateTimeVariableItem dateTimeItem:
                foreach (var operation in specification.Operations)
                {
                    if (!Enum.TryParse(operation.Operation, true, out SetDateTimeVariableOperationType operatorType)) throw new ActionFlowCompilationException($"Unknown date/time operation '{operation.Operation}'.");
                    dateTimeItem.Operators.Add(new SetDateTimeVariableOperator { OperatorType = operatorType, AdditionalInputs = operation.Arguments.Select(context.CompileParameter).ToList() });
                }
                break;
            }

            // The common fields are set after the type-specific setup. Every item gets a new ID
            // from the context generator and does not keep one from the compact form.
            item.SetVariableID = context.IdGenerator.NewId();
            item.Input = input;
            item.IsUpdate = specification.Update;

            // Update and targetAlias must agree. An update item needs an alias, whose resolved ID
            // becomes TargetVariable. A non-update item must not name an alias.
            if (specification.Update)
            {
                if (targetAlias == null) throw new ActionFlowCompilationException($"SetVariable update item '{specification.Name}' requires targetAlias.");
                item.TargetVariable = targetAlias.ID;
            }
            else if (targetAlias != null)
            {
                throw new ActionFlowCompilationException($"SetVariable item '{specification.Name}' specifies targetAlias but update is false.");
            }

            return item;
        }

        private static SetVariableItemCompactSpecification DecompileItem(ISetVariableItem item, IAction action, ActionFlowDecompilationContext context)
        {
            // TargetAlias is looked up only for update items, and the alias is recovered through
            // the context from the action and the stored target ID.
            var compact = new SetVariableItemCompactSpecification
            {
                Name = item.Input?.Name,
                Input = context.DecompileParameter(item.Input, action),
                Update = item.IsUpdate,
                TargetAlias = item.IsUpdate ? context.ResolveAliasById(action, item.TargetVariable) : null
            };

            switch (item)
            {
            case SetTextVariableItem textItem:
                compact.Type = ActionCompactSetVariableType.Text;
                // Operator enums are written back with ToString, and the case-insensitive parse in
                // CompileItem accepts those names again.
                compact.Operations.AddRange(textItem.Operators.Select(operation => new SetVariableOperationCompactSpecification { Operation = operation.OperatorType.ToString(), Arguments = operation.AdditionalInputs.Select(parameter => context.DecompileParameter(parameter, action)).ToList() }));
                break;
            case SetNumberVaribaleItem numberItem:
                compact.Type = ActionCompactSetVariableType.Number;
                compact.Operations.AddRange(numberItem.Operators.Select(operation => new SetVariableOperationCompactSpecification { Operation = operation.OperatorType.ToString(), Arguments = operation.AdditionalInputs.Select(parameter => context.DecompileParameter(parameter, action)).ToList() }));
                break;
            case SetDateTimeVariableItem dateTimeItem:
                compact.Type = ActionCompactSetVariableType.DateTime;
                compact.DateTimeInputType = dateTimeItem.InputType;
                compact.Operations.AddRange(dateTimeItem.Operators.Select(operation => new SetVariableOperationCompactSpecification { Operation = operation.OperatorType.ToString(), Arguments = operation.AdditionalInputs.Select(parameter => context.DecompileParameter(parameter, action)).ToList() }));
                break;
            case SetBooleanVariableItem booleanItem when booleanItem.InputType == BooleanInputType.Constant:
                compact.Type = ActionCompactSetVariableType.Boolean;
                compact.BooleanValue = booleanItem.ConstValue;
                break;
            case SetBooleanVariableItem:
                throw new ActionFlowCompilationException("Boolean comparison SetVariable items are not supported by the initial compact converter.");
            // Any item class outside these four raises an error instead of being silently dropped.
            default:
                throw new ActionFlowCompilationException($"SetVariable item '{item.GetType().Name}' is not supported.");
            }
            return compact;
        }
    }
}
