/*
 * Records how one method input was resolved: Provided carries a value that may itself be null,
 * while Omitted marks the input as not supplied.
 */
using Silver.Models.Actions;

namespace Silver.Services;

internal readonly struct MethodInputResolution
{
    public MethodInputResolution(bool isProvided, object? value)
    {
        IsProvided = isProvided;
        Value = value;
    }

    public bool IsProvided { get; }
    public object? Value { get; }

    public static MethodInputResolution Omitted => new(false, null);
    public static MethodInputResolution Provided(object? value) => new(true, value);
}
