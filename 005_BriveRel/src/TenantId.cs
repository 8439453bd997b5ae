/*
 * Wraps a tenant identifier string, with a shared "default" instance, and ToString returns the
 * bare value.
 */
using Robotico.Result;

namespace BriveRel;

public readonly record struct TenantId(string Value)
{
    public static TenantId Default { get; } = new("default");

    public override string ToString() => Value;
}
