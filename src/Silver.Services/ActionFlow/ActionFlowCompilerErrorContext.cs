/*
 * Init-only record of a failed step for the error logger: the operation, the action, the exception
 * or message, the input YAML or specification, and the validation results.
 */
using System;
using System.Collections.Generic;
using Silver.Core;
using Silver.Models.Actions;

namespace Silver.Services.ActionFlow;

public sealed class ActionFlowCompilerErrorContext
{
    public string Operation { get; init; }

    public IAction Action { get; init; }

    public Exception Exception { get; init; }

    public string FailureMessage { get; init; }

    public string InputYaml { get; init; }

    public object InputSpecification { get; init; }

    public IReadOnlyList<SilverActionResult> ValidationResults { get; init; }
}
