using System;

namespace BriveRel.Interpretation;

/// <summary>Generates command and scope identifiers used by the interpreter.</summary>
internal static class CommandIdentity
{
    /// <summary>
    /// 32 hex digits without hyphens.
    /// </summary>
    internal static string NewId() => Guid.NewGuid().ToString("N");
}
