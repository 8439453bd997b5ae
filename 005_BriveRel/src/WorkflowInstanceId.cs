/*
 * Instance id wrapper whose New makes a fresh GUID string of 32 hex digits without hyphens.
 */
using System;

namespace BriveRel;

public readonly record struct WorkflowInstanceId(string Value)
{
    public static WorkflowInstanceId New() => new(Guid.NewGuid().ToString("N"));

    public override string ToString() => Value;
}
