/*
 * Value-typed wrapper for a workflow id string; ToString returns the raw value.
 */
namespace BriveRel;

public readonly record struct WorkflowId(string Value)
{
    public override string ToString() => Value;
}
